using System;
using System.Collections.Generic;
using Tulpep.Zallario.Utils.Entities;
using Tulpep.Zallario.Utils.Helpers;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Keeps the firmware in line with the computer's directory record: its password and boot
    /// order.
    /// </summary>
    public class BiosCommunication
    {
        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private BiosUtils _biosUtils;

        public BiosCommunication(Logging logging, ActiveDirectoryUtils activeDirectoryUtils, BiosUtils biosUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
            _biosUtils = biosUtils;
        }

        /// <summary>
        /// Valid when the firmware has a supervisor password and the directory's opens it.
        /// </summary>
        public BiosPasswordValidation CheckPasswordIsValid(AdComputer computer)
        {
            PasswordInBios passwordInBios = _biosUtils.ValidateIfBIOSHasPassword();
            if (passwordInBios.HasError)
            {
                throw new Exception("Error reading the BIOS password state: " + passwordInBios.Output);
            }

            var validation = new BiosPasswordValidation
            {
                HasPasswordInBios = passwordInBios.Output == true.ToString(),
                AdPassword = computer.BiosPassword
            };
            validation.IsValid = validation.HasPasswordInBios && !string.IsNullOrEmpty(computer.BiosPassword) && _biosUtils.ValidatePassword(computer.BiosPassword);
            _logging.Info($"\tBIOS password: {(validation.HasPasswordInBios ? "set" : "not set")}, valid: {validation.IsValid}");
            return validation;
        }

        /// <summary>
        /// Applies the directory's boot order when it is set and differs from the firmware's.
        /// </summary>
        public void ModifyBiosBootOrder(AdComputer computer, string password)
        {
            if (string.IsNullOrEmpty(computer.BootOrder) || computer.BootOrder == _biosUtils.GetBootOrder())
            {
                _logging.Info("\tBoot order needs no change");
                return;
            }
            _biosUtils.SetBootOrder(computer.BootOrder, password);
            _logging.Info("\tBoot order changed to " + computer.BootOrder);
        }

        /// <summary>
        /// Rotates an expired password: the directory first (new password, expiration in 30 days,
        /// the current one added to the history), then the firmware.
        /// </summary>
        public void ModifyBiosPassword(AdComputer computer, string password)
        {
            if (!DateTimeHelper.HasExpired(computer.BiosPasswordExpires))
            {
                _logging.Info("\tThe BIOS password has not expired");
                return;
            }

            string newPassword = PasswordHelper.Generate(12, PasswordHelper.LettersAndDigits);
            _activeDirectoryUtils.UpdateComputerAttributes(computer, new Dictionary<string, object>
            {
                { "zallario-BiosPassword", newPassword },
                { "zallario-BiosPasswordExpirationTime", DateTimeHelper.FileTimeInDays(30) },
                { "zallario-BiosPasswordHistory", new List<string>(computer.BiosPasswordHistory) { password } }
            });
            _biosUtils.ChangePassword(password, newPassword);
            _logging.Info("\tThe BIOS password was changed");
        }

        public void Test(AdComputer computer, ref string status)
        {
            status += "Vendor supported: " + _biosUtils.VendorIsSupperted() + Environment.NewLine;
            status += "Password state: " + _biosUtils.ValidateIfBIOSHasPassword(true).Output + Environment.NewLine;
            status += "Password valid: " + CheckPasswordIsValid(computer).IsValid + Environment.NewLine;
        }
    }
}
