/*
 * Tests that install copies the agent and the service wrapper into a fixed folder, writes the
 * service XML and starts the service, and that uninstall stops it and removes its state file. The
 * service pid is read from the state file that the wrapper keeps beside itself.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Tulpep.EvneRix.Tests
{
    public class InstallTests : Agent
    {
        /// <summary>
        /// The installed files are written to this system folder, not to the repository.
        /// </summary>
        private static readonly string _installPath = "/usr/share/Zallario";

        private static int ServicePid()
        {
            // Returns 0 when the state file does not hold a number; a missing file throws instead.
            int.TryParse(File.ReadAllText(Path.Combine(_installPath, "ZallarioService.state")), out int pid);
            return pid;
        }

        [Fact]
        public void InstallStartsTheServiceAndUninstallRemovesIt()
        {
            // The proxy value is expected to reappear in the generated XML as a proxy="..." line.
            SetRegistry("AutoUpdateProxy", "http://proxy.zallario.test:3128");
            try
            {
                Assert.Equal(0, Run("install --verbose").ExitCode);
                foreach (string file in new[] { "BGAgent.exe", "ZallarioService.exe", "ZallarioService.xml" })
                {
                    Assert.True(File.Exists(Path.Combine(_installPath, file)), file);
                }
                string configuration = File.ReadAllText(Path.Combine(_installPath, "ZallarioService.xml"));
                Assert.Contains("<arguments>run</arguments>", configuration);
                Assert.Contains("\nproxy=\"http://proxy.zallario.test:3128\"\n", configuration);
                int pid = ServicePid();
                Assert.True(Directory.Exists("/proc/" + pid));
                // /proc cmdline separates arguments with NUL characters, so this checks that the
                // path ends in BGAgent.exe and is followed by the run argument.
                Assert.Contains("BGAgent.exe\0run", File.ReadAllText($"/proc/{pid}/cmdline"));
                string log = Path.Combine(_installPath, "ZallarioService.out.log");
                long logLength = File.Exists(log) ? new FileInfo(log).Length : 0;
                // Waits up to 100 × 200 ms = 20 seconds for the output log to grow past its
                // earlier length, as proof that the service writes output.
                for (int i = 0; i < 100 && new FileInfo(log).Length <= logLength; i++)
                {
                    Thread.Sleep(200);
                }
                Assert.True(new FileInfo(log).Length > logLength);

                // A second install stops the running service first and starts a new one.
                Assert.Equal(0, Run("install").ExitCode);
                // The earlier process must be gone, and the state file must hold a new pid.
                Assert.False(Directory.Exists("/proc/" + pid));
                Assert.NotEqual(pid, ServicePid());
            }
            finally
            {
                // Uninstall runs even when an assertion above fails, so later tests start without
                // the service.
                Assert.Equal(0, Run("uninstall --verbose").ExitCode);
            }
            Assert.False(File.Exists(Path.Combine(_installPath, "ZallarioService.state")));
        }

        [Fact]
        public void UnknownVerbExitsWithOne()
        {
            Assert.Equal(1, Run("unknownVerb").ExitCode);
        }
    }
}
