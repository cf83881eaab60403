/*
 * Runs one diagnostic pass over the Active Directory, BIOS and LAPS helpers, building its own
 * fresh helpers and logger instead of sharing any state with other code. Each step appends a line
 * to a status string. The finally block logs that string whether or not a step threw, so the log
 * shows how far the pass got before any error.
 */
using Tulpep.Zallario.Utils;

namespace Tulpep.EvneRix
{
    class Diagonistics
    {
        private void RunTest(string computerName)
        {
            var _logging = new Logging(true);
            string status = string.Empty;
            try
            {
                var _activeDirectoryUtils = new ActiveDirectoryUtils(_logging);
                var _biosUtils = new BiosUtils(_logging);
                var _biosCommunication = new BiosCommunication(_logging, _activeDirectoryUtils, _biosUtils);
                var _lapsUtils = new LapsUtils(_logging, _activeDirectoryUtils);

                var resourceComputer = _activeDirectoryUtils.GetComputerInfo(computerName);
                status += ("Computer retrieve successfully " + System.Environment.NewLine);
                // status is passed by ref so that the Test calls can add their own results to the
                // same running text. That text is what the finally block logs.
                _biosCommunication.Test(resourceComputer, ref status);

                var resource = _activeDirectoryUtils.GetUserInfo(computerName);
                status += ("User retrieve successfully " + System.Environment.NewLine);
                _lapsUtils.Test(resource, ref status);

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

                _logging.Error("Error: " + message + "\nStack trace: " + stackTrace);
            }
            finally
            {
                _logging.Info(status);
            }
        }
    }
}
