/*
 * Lists the BitLocker key protectors of drive C: by running manage-bde and logging its output,
 * then logs an error naming the computer when the tool's exit code is not zero.
 */
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    public class BitlockerCommunication
    {
        private Logging _logging;
        private ActiveDirectoryUtils _activeDirectoryUtils;
        private CommandExecutor _commandExecutor;

        public BitlockerCommunication(Logging logging, ActiveDirectoryUtils activeDirectoryUtils)
        {
            _logging = logging;
            _activeDirectoryUtils = activeDirectoryUtils;
            _commandExecutor = new CommandExecutor();
        }

        /// <summary>
        /// Logs the key protectors of the system drive.
        /// </summary>
        public void Listkeys(AdComputer computer)
        {
            ProcessResponse response = _commandExecutor.ExecuteCommand("manage-bde -protectors -get C:");
            _logging.Info(response.StdOutput);
            // The output is logged before this check, so it appears even on failure, but only when
            // verbose; the error line is written either way.
            if (response.ExitCode != 0)
            {
                _logging.Error("\tError listing the BitLocker keys of " + computer.Name + ": " + response.StdError);
            }
        }
    }
}
