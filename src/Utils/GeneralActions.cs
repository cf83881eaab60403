/*
 * Gathers host checks and reports: hardware facts come from wmic, the directory's serial number is
 * compared with this machine's, and the agent version, hardware details and last run time go to
 * the computer's directory attributes through UpdateComputerAttributes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    public class GeneralActions
    {
        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private BiosUtils _biosUtils;
        private CommandExecutor _commandExecutor;

        public GeneralActions(Logging logging, ActiveDirectoryUtils activeDirectoryUtils, BiosUtils biosUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
            _biosUtils = biosUtils;
            _commandExecutor = new CommandExecutor();
        }

        public string GetCurrentAgentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The BIOS is left alone when the registry value ExcludeBios is 1 or its vendor is not
        /// supported.
        /// </summary>
        public bool CheckIfBiosIsExcluded()
        {
            // An empty default means that a missing key or value reads as not excluded; the value
            // is compared as text, so both a DWORD 1 and the string "1" match.
            if (RegKeys.GetZallarioRegistrySetting("ExcludeBios", string.Empty).ToString() == "1")
            {
                _logging.Info("\tBIOS excluded by the registry");
                return true;
            }
            // Reached only when the registry does not exclude the firmware; any manufacturer other
            // than exactly LENOVO counts as excluded.
            return !_biosUtils.VendorIsSupperted();
        }

        /// <summary>
        /// Valid while the directory holds no serial number or this machine's: another serial
        /// means that the record belongs to other hardware.
        /// </summary>
        public bool IsADInformationValid(AdComputer computer)
        {
            // GetWmicValue gives an empty string when wmic fails, so a serial number stored in the
            // directory then counts as a mismatch.
            string serialNumber = _commandExecutor.GetWmicValue("bios get serialnumber");
            if (string.IsNullOrEmpty(computer.SerialNumber) || computer.SerialNumber == serialNumber)
            {
                return true;
            }
            _logging.Info($"\tSerial number {computer.SerialNumber} in Active Directory is not this computer's ({serialNumber})");
            return false;
        }

        public bool ReportComputerDetails(AdComputer computer, string version)
        {
            // All five attributes are sent in one call; a wmic value that cannot be read is passed
            // as an empty string.
            _activeDirectoryUtils.UpdateComputerAttributes(computer, new Dictionary<string, object>
            {
                { "zallario-AgentVersion", version },
                { "zallario-Manufacturer", _commandExecutor.GetWmicValue("computersystem get manufacturer") },
                { "zallario-Model", _commandExecutor.GetWmicValue("computersystem get model") },
                { "zallario-SerialNumber", _commandExecutor.GetWmicValue("bios get serialnumber") },
                { "zallario-BiosVersion", _commandExecutor.GetWmicValue("bios get smbiosbiosversion") }
            });
            _logging.Info("\tComputer details reported");
            return true;
        }

        public void ReportExecutionTimestamp(AdComputer computer)
        {
            _activeDirectoryUtils.UpdateComputerAttributes(computer, new Dictionary<string, object>
            {
                { "zallario-LastExecution", DateTime.UtcNow.ToFileTimeUtc().ToString() }
            });
        }

        public List<string> ReportBiosPasswordHistory(AdComputer computer)
        {
            // A null history yields a new empty list, so callers can enumerate it without a null
            // check.
            return computer.BiosPasswordHistory ?? new List<string>();
        }
    }
}
