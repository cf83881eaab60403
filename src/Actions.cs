/*
 * Acts as a front for agent requests, turning each one into calls on a fixed set of helpers that
 * the constructor builds once around one shared logger and, for most of them, one shared
 * ActiveDirectoryUtils. Most handlers follow the same path. They look up the named computer, or
 * the user and computer pair, in Active Directory. If the lookup returns null they log it and
 * return a failure value, and otherwise they hand the AD record to a BIOS, LAPS, BitLocker or
 * general helper. Handlers with a try block catch every exception, log the whole inner-exception
 * chain, and return false, null, DOMAIN_NOT_FOUND or nothing instead of passing the exception on.
 */
using System.Collections.Generic;
using Tulpep.Zallario.Utils;
using Tulpep.Zallario.Utils.Entities;


namespace Tulpep.EvneRix
{
    class Actions
    {
        /// <summary>
        /// The helper fields are assigned only in the constructor, so every handler on one instance
        /// works through the same helper objects and the same logger.
        /// </summary>
        private Logging _logging;
        private LapsUtils _lapsUtils;
        private BiosUtils _biosUtils;
        private BiosCommunication _biosCommunication;
        private BitlockerCommunication _bitLockerCommuncation;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private GeneralActions _generalActions;

        /// <summary>
        /// Construction order matters because later helpers take earlier ones as arguments.
        /// ActiveDirectoryUtils must exist before LapsUtils, BiosCommunication,
        /// BitlockerCommunication and GeneralActions, and BiosUtils must exist before
        /// BiosCommunication and GeneralActions. Moving a line above its dependency would hand that
        /// helper a null field.
        /// </summary>
        public Actions(Logging logging)
        {
            _logging = logging;
            _activeDirectoryUtils = new ActiveDirectoryUtils(_logging);
            _lapsUtils = new LapsUtils(_logging, _activeDirectoryUtils);
            _biosUtils = new BiosUtils(_logging);
            _biosCommunication = new BiosCommunication(_logging, _activeDirectoryUtils, _biosUtils);
            _bitLockerCommuncation = new BitlockerCommunication(_logging, _activeDirectoryUtils);
            _generalActions = new GeneralActions(_logging, _activeDirectoryUtils, _biosUtils);
        }

        /// <summary>
        /// Unlike the AD handlers below, this method and the next three have no try block, so any
        /// exception from the helper reaches the caller.
        /// </summary>
        public string GetCurrentVersion()
        {
            return _generalActions.GetCurrentAgentVersion();
        }

        public bool IsBiosExcluded()
        {
            return _generalActions.CheckIfBiosIsExcluded();
        }

        // Event execution handlers.
        public bool HandleCheckIfBiosIsCompatible()
        {
            return _biosUtils.VendorIsSupperted();
        }

        /// <summary>
        /// getRealResult is passed to BiosUtils unchanged, and it defaults to false when the caller
        /// leaves it out.
        /// </summary>
        public PasswordInBios HandleCheckIfBiosHasPassword(bool getRealResult = false)
        {
            return _biosUtils.ValidateIfBIOSHasPassword(getRealResult);
        }

        /// <summary>
        /// Returns an ADValidation value cast to int. A null lookup and any exception both map to
        /// DOMAIN_NOT_FOUND, so the caller can't tell them apart. A record that exists yields OK or
        /// NOT_REGISTERED, depending on what GeneralActions.IsADInformationValid decides.
        /// </summary>
        public int IsADInformationValid(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("\tNot connection to active directory");
                    return (int)ADValidation.DOMAIN_NOT_FOUND;
                }
                return _generalActions.IsADInformationValid(resource) ? (int)ADValidation.OK : (int)ADValidation.NOT_REGISTERED;
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                // Walks the exception chain from the outermost exception inward, filling two
                // separate buffers. For an exception that wraps one inner exception, message gets
                // two messages and stackTrace gets two traces, each followed by a dashed separator
                // line, so the log shows all messages before all traces.
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("\tError validating AD information: " + message + "\n\n\tStack trace: " + stackTrace);
                return (int)ADValidation.DOMAIN_NOT_FOUND;
            }
        }

        /// <summary>
        /// Uses the combined user and computer lookup, because the LAPS change needs the whole
        /// tuple. A true result only means ChangeAdminPasswordAD returned without throwing.
        /// </summary>
        public bool HandleChangeUserPassword(string computerName, bool expirateNow = false)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetUserAndComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for change user password");
                    return false;
                }

                if (expirateNow)
                {
                    // Only when expirateNow is set, the user record's PasswordExpires is
                    // overwritten with "0" in memory before the tuple reaches
                    // ChangeAdminPasswordAD. That helper therefore sees the changed value, not the
                    // one read from AD.
                    resource.Item1.PasswordExpires = "0";
                }

                _logging.Info("\tExecute ChangeAdminPasswordAD");
                _lapsUtils.ChangeAdminPasswordAD(resource);
                return true;
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling user password: " + message + "\n\nStack trace: " + stackTrace);
            }
            // Reached only after an exception has been logged, because the success path returns
            // inside the try.
            return false;
        }

        /// <summary>
        /// Returns null both when AD gives no record and when an exception is caught, so callers
        /// must null-check before using the result. Otherwise it returns whatever
        /// BiosCommunication.CheckPasswordIsValid produces for that computer.
        /// </summary>
        public BiosPasswordValidation HandleBiosPasswordValidation(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for handling BIOS password validation");
                    return null;
                }
                _logging.Info("\tExecute BiosPasswordValidation");
                return _biosCommunication.CheckPasswordIsValid(resource);
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling BIOS password validation: " + message + "\n\nStack trace: " + stackTrace);
            }
            return null;
        }

        /// <summary>
        /// The password is passed to BiosCommunication as given. True means only that
        /// ModifyBiosBootOrder returned without throwing, not that its outcome was checked here.
        /// </summary>
        public bool HandleBootOrderModification(string computerName, string password)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for handling Boot Order modification");
                    return false;
                }
                _logging.Info("\tExecute ModifyBiosBootOrder");
                _biosCommunication.ModifyBiosBootOrder(resource, password);
                return true;
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling Boot Order modification: " + message + "\n\nStack trace: " + stackTrace);
            }
            return false;
        }

        /// <summary>
        /// Follows the same contract as the boot-order handler: true if ModifyBiosPassword returned
        /// normally, and false for a missing AD record or any exception.
        /// </summary>
        public bool HandleBiosPasswordModification(string computerName, string password)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for handling BIOS Password modification");
                    return false;
                }
                _logging.Info("\tExecute ModifyBiosPassword");
                _biosCommunication.ModifyBiosPassword(resource, password);
                return true;
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling BIOS Password modification: " + message + "\n\nStack trace: " + stackTrace);
            }
            return false;
        }

        /// <summary>
        /// Returns null when the AD lookup fails or an exception is caught. Otherwise it returns
        /// the list built by GeneralActions from the computer record.
        /// </summary>
        public List<string> ReportBiosPasswordHistory(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory to get BIOS password history");
                    return null;
                }
                _logging.Info("\tExecute ReportBiosPasswordHistory");
                return _generalActions.ReportBiosPasswordHistory(resource);
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error getting BIOS password history: " + message + "\n\nStack trace: " + stackTrace);
            }
            return null;
        }

        /// <summary>
        /// Returns nothing, so a missing AD record or a failure in Listkeys shows up only in the
        /// log.
        /// </summary>
        public void HandleBitlockerModification(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for handling Bitlocker modification");
                    return;
                }
                _logging.Info("\tExecute Bitlocker");
                _bitLockerCommuncation.Listkeys(resource);
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling Bitlocker modification: " + message + "\n\nStack trace: " + stackTrace);
            }
        }

        /// <summary>
        /// False covers three cases: no AD record, a caught exception, or
        /// GeneralActions.ReportComputerDetails itself returning false. The version string is
        /// passed on unchanged.
        /// </summary>
        public bool ReportComputerDetails(string computerName, string version)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("\tNot connection to active directory for reporting computer details");
                    return false;
                }
                return _generalActions.ReportComputerDetails(resource, version);
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("\tError reporting computer details: " + message + "\n\n\tStack trace: " + stackTrace);
            }
            return false;
        }

        /// <summary>
        /// Returns nothing, so failures are visible only in the log.
        /// </summary>
        public void ReportExecutionTimestamp(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for reporting execution timestamp");
                    return;
                }
                _generalActions.ReportExecutionTimestamp(resource);
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error reporting execution timestamp: " + message + "\n\n\tStack trace: " + stackTrace);
            }
        }

        /// <summary>
        /// Packs the tuple from GetUserAndComputerInfo into an AdInformation object, with Item1 as
        /// User and Item2 as Computer. No other helper is called. Null means either no AD record or
        /// a caught exception.
        /// </summary>
        public AdInformation HandleGetCurrentInformationFromAd(string computerName)
        {
            try
            {
                var resource = _activeDirectoryUtils.GetUserAndComputerInfo(computerName);
                if (resource == null)
                {
                    _logging.Info("Not connection to active directory for get current information");
                    return null;
                }
                return new AdInformation()
                {
                    User = resource.Item1,
                    Computer = resource.Item2
                };
            }
            catch (System.Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;
                while (ex != null)
                {
                    message += ex.Message + System.Environment.NewLine;
                    message += "-------------" + System.Environment.NewLine;
                    stackTrace += ex.StackTrace + System.Environment.NewLine;
                    stackTrace += "-------------" + System.Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("Error handling get current information from AD: " + message + "\n\nStack trace: " + stackTrace);
            }
            return null;
        }
    }
}
