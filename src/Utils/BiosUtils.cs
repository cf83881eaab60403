using System;
using System.Linq;
using System.Text.RegularExpressions;
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Lenovo firmware through its WMI classes, run with wmic. A method reply other than Success
    /// throws.
    /// </summary>
    public class BiosUtils
    {
        private const string LenovoWmi = @"wmic /namespace:\\root\wmi path ";

        private Logging _logging;
        private CommandExecutor _commandExecutor;

        public BiosUtils(Logging logging)
        {
            _logging = logging;
            _commandExecutor = new CommandExecutor();
        }

        public bool VendorIsSupperted()
        {
            return _commandExecutor.GetWmicValue("computersystem get manufacturer") == "LENOVO";
        }

        /// <summary>
        /// Output is True or False for the supervisor password (value 2 of PasswordState), or the
        /// raw state with getRealResult; HasError with the error text when the query fails.
        /// </summary>
        public PasswordInBios ValidateIfBIOSHasPassword(bool getRealResult = false)
        {
            ProcessResponse response = _commandExecutor.ExecuteCommand(LenovoWmi + "Lenovo_BiosPasswordSettings get PasswordState");
            string state = CommandExecutor.ReadWmicValue(response);
            if (!int.TryParse(state, out int passwordState))
            {
                return new PasswordInBios { HasError = true, Output = (response.StdError + response.StdOutput).Trim() };
            }
            return new PasswordInBios { Output = getRealResult ? state : ((passwordState & 2) != 0).ToString() };
        }

        public bool ValidatePassword(string password)
        {
            return Call($"Lenovo_SaveBiosSettings call SaveBiosSettings \"{password},ascii,us\"") == "Success";
        }

        public string GetBootOrder()
        {
            ProcessResponse response = _commandExecutor.ExecuteCommand(LenovoWmi + "Lenovo_BiosSetting get CurrentSetting");
            string setting = response.StdOutput.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("BootOrder,"));
            return setting?.Substring("BootOrder,".Length) ?? string.Empty;
        }

        public void SetBootOrder(string bootOrder, string password)
        {
            CallOrThrow($"Lenovo_SetBiosSetting call SetBiosSetting \"BootOrder,{bootOrder},{password},ascii,us\"");
            CallOrThrow($"Lenovo_SaveBiosSettings call SaveBiosSettings \"{password},ascii,us\"");
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            CallOrThrow($"Lenovo_SetBiosPassword call SetBiosPassword \"pap,{oldPassword},{newPassword},ascii,us\"");
        }

        /// <summary>
        /// The return value of a WMI method, or the error text when the call gave none.
        /// </summary>
        private string Call(string arguments)
        {
            ProcessResponse response = _commandExecutor.ExecuteCommand(LenovoWmi + arguments);
            Match match = Regex.Match(response.StdOutput, "return = \"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : (response.StdError + response.StdOutput).Trim();
        }

        private void CallOrThrow(string arguments)
        {
            string reply = Call(arguments);
            if (reply != "Success")
            {
                throw new Exception($"The BIOS answered {reply} to {arguments.Split(' ')[0]}");
            }
        }
    }
}
