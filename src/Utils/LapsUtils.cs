/*
 * The rotation runs only when the stored expiration has passed: a 14-character password and a
 * 30-day expiration go to the computer's LAPS attributes, then net user sets the password on the
 * local account, and a nonzero exit code throws with the tool's output.
 */
using System;
using System.Collections.Generic;
using Tulpep.Zallario.Utils.Entities;
using Tulpep.Zallario.Utils.Helpers;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Rotates the local administrator password (LAPS): the directory first, then the account.
    /// </summary>
    public class LapsUtils
    {
        /// <summary>
        /// No quote, space, comma or backslash, which a command line or the directory would split
        /// or escape.
        /// </summary>
        private const string PasswordCharacters = PasswordHelper.LettersAndDigits + "!@#$%&-_=+.?";

        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private CommandExecutor _commandExecutor;

        public LapsUtils(Logging logging, ActiveDirectoryUtils activeDirectoryUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
            _commandExecutor = new CommandExecutor();
        }

        public void ChangeAdminPasswordAD(Tuple<AdUser, AdComputer> resource)
        {
            AdUser user = resource.Item1;
            // An expiration that is empty, 0 or not a number counts as expired, so a record
            // without an expiration gets a new password at once.
            if (!DateTimeHelper.HasExpired(user.PasswordExpires))
            {
                _logging.Info($"\tThe password of {user.UserName} has not expired");
                return;
            }

            // The 57 letters and digits plus 12 symbols give 69 characters for each of the 14
            // positions.
            string password = PasswordHelper.Generate(14, PasswordCharacters);
            _activeDirectoryUtils.UpdateComputerAttributes(resource.Item2, new Dictionary<string, object>
            {
                { "ms-Mcs-AdmPwd", password },
                { "ms-Mcs-AdmPwdExpirationTime", DateTimeHelper.FileTimeInDays(30) }
            });

            // CommandExecutor starts net without a shell, so symbols such as & or % in the
            // password reach it as written.
            ProcessResponse response = _commandExecutor.ExecuteCommand($"net user {user.UserName} {password}");
            if (response.ExitCode != 0)
            {
                throw new Exception($"Error changing the password of {user.UserName}: {response.StdError}{response.StdOutput}");
            }
            _logging.Info($"\tThe password of {user.UserName} was changed");
        }

        public void Test(AdUser user, ref string status)
        {
            // Reports only whether a password is stored, never the password itself.
            status += "Password stored: " + !string.IsNullOrEmpty(user.Password) + Environment.NewLine;
            status += "Password expires: " + user.PasswordExpires + Environment.NewLine;
        }
    }
}
