/*
 * Tests of the run verb. The first test sets up expired LAPS and BIOS passwords and a boot order,
 * runs the agent under a pseudo-terminal until it logs its end, stops it with Ctrl+C, then checks
 * the registry, the directory and machine.json for the results of a whole pass. The second test
 * checks that the agent refuses to run without administrator rights.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class RunTests : Agent
    {
        [Fact]
        public void RunMakesAWholePassAndStopsOnCtrlC()
        {
            // One FILETIME from yesterday serves as both expirations, so the pass rotates both
            // passwords.
            string expired = DateTime.UtcNow.AddDays(-1).ToFileTimeUtc().ToString();
            SetMachine("supervisorPassword", "Current1234");
            SetAttributes("ms-Mcs-AdmPwdExpirationTime: " + expired, "zallario-BiosPassword: Current1234",
                "zallario-BiosPasswordExpirationTime: " + expired, "zallario-BootOrder: PXEBOOT:NVMe0");

            // Ctrl+C reaches the agent through a terminal, as when a user runs it, with no shell
            // between them; Mono only handles it when TERM names a terminal, which TERM=dumb does not.
            var output = new StringBuilder();
            // script -q suppresses its messages, -e returns the child's exit code, -c gives the
            // command, and /dev/null discards the typescript.
            ProcessStartInfo startInfo = StartInfo("script", $"-qec \"exec mono '{Exe}' run --verbose\" /dev/null");
            startInfo.EnvironmentVariables["TERM"] = "xterm";
            using (Process agent = Process.Start(startInfo))
            {
                string line;
                // Reads until the end marker or the end of the stream; a null line means the agent
                // stopped without logging the marker, and the assertion below then shows the
                // collected output.
                while ((line = agent.StandardOutput.ReadLine()) != null && !line.Contains("Zallario ended"))
                {
                    output.AppendLine(line);
                }
                // The terminal turns this byte into an interrupt for the agent.
                agent.StandardInput.Write("\x03");
                agent.StandardInput.Flush();
                // Drains the remaining output before waiting, so a full pipe cannot hold the agent
                // open.
                agent.StandardOutput.ReadToEnd();
                agent.WaitForExit();
                Assert.True(line != null, output.ToString());
                Assert.Equal(0, agent.ExitCode);
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zallario"))
            {
                Assert.Equal("1.0.0.0", key.GetValue("AgentVersionInstalled"));
                Assert.Equal("1.0.0.0", key.GetValue("AgentVersionExecuted"));
            }
            Assert.Equal(new[] { "1.0.0.0" }, Read("zallario-AgentVersion"));
            Assert.InRange(DateTime.FromFileTimeUtc(long.Parse(Read("zallario-LastExecution")[0])), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(Read("ms-Mcs-AdmPwd")[0], (string)Machine["accounts"]["Administrator"]);
            Assert.Equal(Read("zallario-BiosPassword")[0], (string)Machine["supervisorPassword"]);
            // The history is expected to hold only the password that was rotated away.
            Assert.Equal(new[] { "Current1234" }, Read("zallario-BiosPasswordHistory"));
            Assert.Equal("PXEBOOT:NVMe0", (string)Machine["bootOrder"]);
        }

        [Fact]
        public void RunRefusesWithoutAdministratorRights()
        {
            // setpriv drops to uid and gid 65534 with no supplementary groups.
            var result = Shell("setpriv", $"--reuid=65534 --regid=65534 --clear-groups mono \"{Exe}\" run --verbose");
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Insufficient Privileges", result.Output);
        }
    }
}
