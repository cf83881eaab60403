/*
 * Tests of the update and installcloud verbs. The constructor prepares the update folder with a
 * version newer than the built agent, a copy of the agent and a uniquely filled cloud setup, and
 * Dispose removes the files that tests add, so a bad checksum does not carry over. The tests check
 * the downloaded files byte for byte and check the exit codes 1 and 2 for no newer version and for
 * a failed checksum.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class UpdateTests : Agent, IDisposable
    {
        private static readonly string _updates = Path.Combine(State, "updates");

        public UpdateTests()
        {
            File.WriteAllText(Path.Combine(_updates, "version"), "1.0.1");
            File.Copy(Exe, Path.Combine(_updates, "EvneRix.exe"), true);
            // A new Guid gives different contents on every run, so an equal file proves a fresh
            // download.
            File.WriteAllText(Path.Combine(_updates, "ZallarioCloudSetup.exe"), "cloud setup " + Guid.NewGuid());
        }

        public void Dispose()
        {
            // File.Delete does nothing when the file is missing.
            File.Delete(Path.Combine(_updates, "latest.yml"));
            File.Delete(Path.Combine(_updates, "agent"));
        }

        /// <summary>
        /// The update verbs print only the JSON ProcessResponse on standard output.
        /// </summary>
        private static JObject Download(string verb, int exitCode)
        {
            var result = Run(verb + " --verbose");
            Assert.Equal(exitCode, result.ExitCode);
            // The whole of stdout is parsed, so any extra output fails the parse; the process exit
            // code and the ExitCode field must agree.
            JObject response = JObject.Parse(result.Output);
            Assert.Equal(exitCode, (int)response["ExitCode"]);
            return response;
        }

        [Fact]
        public void UpdateDownloadsANewerAgent()
        {
            JObject response = Download("update", 0);
            Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes((string)response["StdOutput"]));
        }

        [Fact]
        public void UpdateChecksTheVersionAndTheChecksum()
        {
            // A version that is not newer gives exit code 1.
            File.WriteAllText(Path.Combine(_updates, "version"), "1.0.0");
            Download("update", 1);

            // The test expects this digest not to match the file, so the download is rejected with
            // exit code 2.
            File.WriteAllText(Path.Combine(_updates, "latest.yml"), "version: 1.0.1\nsha512: " + new string('0', 128) + "\n");
            Assert.Contains("corrupted or incomplete", (string)Download("update", 2)["StdError"]);
        }

        [Fact]
        public void InstallCloudDownloadsTheSetupAndChecksItsMd5()
        {
            JObject response = Download("installcloud", 0);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_updates, "ZallarioCloudSetup.exe")), File.ReadAllBytes((string)response["StdOutput"]));

            // The md5 of "0" is expected to fail the check.
            File.WriteAllText(Path.Combine(_updates, "agent"), "{\"downloadUrl\": \"https://api.updates.example/ZallarioCloudSetup.exe\", \"md5\": \"0\"}");
            Assert.Contains("corrupted or incomplete", (string)Download("installcloud", 2)["StdError"]);
        }
    }
}
