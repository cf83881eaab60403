using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    public class CommandExecutor
    {
        /// <summary>
        /// Runs a command line without a shell: the first token, quoted or not, is the program and
        /// the rest of the line its arguments.
        /// </summary>
        public ProcessResponse ExecuteCommand(string commandLine)
        {
            commandLine = commandLine.Trim();
            int end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) : commandLine.IndexOf(' ');
            if (end < 0)
            {
                end = commandLine.Length;
            }
            string fileName = commandLine.Substring(0, end).Trim('"');
            string arguments = end < commandLine.Length ? commandLine.Substring(end + 1).Trim() : string.Empty;

            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                Task<string> stdError = process.StandardError.ReadToEndAsync();
                string stdOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return new ProcessResponse
                {
                    ExitCode = process.ExitCode,
                    StdOutput = stdOutput,
                    StdError = stdError.Result
                };
            }
        }

        /// <summary>
        /// The value of a wmic query: the first non-empty line after the header, trimmed. Empty
        /// when the query fails or has no value.
        /// </summary>
        public string GetWmicValue(string query)
        {
            return ReadWmicValue(ExecuteCommand("wmic " + query));
        }

        public static string ReadWmicValue(ProcessResponse response)
        {
            if (response.ExitCode != 0)
            {
                return string.Empty;
            }
            return response.StdOutput.Split('\n').Skip(1).Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? string.Empty;
        }
    }
}
