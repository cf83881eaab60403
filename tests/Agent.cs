using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tulpep.EvneRix.Tests
{
    /// <summary>
    /// Runs the built BGAgent.exe with stubs/bin on PATH and gives each test the stand-ins as
    /// stubs/setup.sh left them: the computer object bare, the machine state and registry reset.
    /// </summary>
    public abstract class Agent
    {
        /// <summary>
        /// Starts from the test binary's folder and climbs until it finds a folder holding stubs;
        /// every other path is built from that folder.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "BGAgent.exe");
        public static readonly string State = Path.Combine(Root, "stubs", "state");
        public static readonly string Dn = $"cn={Environment.MachineName},ou=Computers,dc=zallario,dc=test";

        protected Agent()
        {
            // The overwrite flag replaces whatever earlier tests wrote through SetMachine with the
            // initial copy.
            File.Copy(Path.Combine(State, "machine.initial.json"), Path.Combine(State, "machine.json"), true);
            // The exit code is not checked, so a missing entry, as on the first run, does not fail
            // the constructor.
            Shell("ldapdelete", $"-x -H ldap://127.0.0.1 {Dn}");
            Ldap("add", $"dn: {Dn}\nobjectClass: computer\ncn: {Environment.MachineName}\n");
            // Passing false makes the call a no-op when the key does not exist.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Zallario", false);
        }

        private static string FindRoot(string directory)
        {
            // The base directory ends with a slash, so trimming it makes GetDirectoryName return
            // the parent; for example, "/r/tests/bin/" becomes "/r/tests/bin", and then
            // "/r/tests".
            return Directory.Exists(Path.Combine(directory, "stubs")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/')));
        }

        /// <summary>
        /// A program with redirected input and output and stubs/bin first on PATH.
        /// </summary>
        public static ProcessStartInfo StartInfo(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Prepending puts the stub programs ahead of any programs on the system with the same
            // names; ":" is the Unix PATH separator.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return startInfo;
        }

        public static (int ExitCode, string Output, string Error) Shell(string program, string arguments, string input = null)
        {
            using (Process process = Process.Start(StartInfo(program, arguments)))
            {
                // Stdin is written and closed first so the program sees end of input; null input
                // sends an empty stream.
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read, so a
                // full stderr pipe cannot block the child while this thread waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        public static (int ExitCode, string Output, string Error) Run(string arguments)
        {
            // The executable path is quoted to survive spaces in the root path; the arguments are
            // passed through unchanged.
            return Shell("mono", $"\"{Exe}\" {arguments}");
        }

        /// <summary>
        /// The JSON that a single-command verb prints after the BoardegentCloudResponse prefix.
        /// </summary>
        public static JObject Respond(string arguments)
        {
            var result = Run(arguments);
            Assert.Equal(0, result.ExitCode);
            string prefix = "BoardegentCloudResponse:";
            // Parses everything after the first occurrence of the prefix; if the prefix is
            // missing, IndexOf gives -1, parsing starts at index 23 on a ':', and JObject.Parse
            // throws.
            return JObject.Parse(result.Output.Substring(result.Output.IndexOf(prefix) + prefix.Length));
        }

        /// <summary>
        /// Applies an LDIF change ("add" or "modify") as ldapadd or ldapmodify would.
        /// </summary>
        public static void Ldap(string change, string ldif)
        {
            // Asserts a zero exit code, so a rejected change fails the test at the point where the
            // directory was set up.
            Assert.Equal(0, Shell("ldap" + change, "-x -H ldap://127.0.0.1", ldif).ExitCode);
        }

        public static void SetAttributes(params string[] lines)
        {
            string ldif = $"dn: {Dn}\nchangetype: modify\n";
            // Groups lines by the text before the first colon, so values that contain colons, such
            // as "zallario-BootOrder: PXEBOOT:NVMe0", still key on the attribute name.
            foreach (var attribute in lines.GroupBy(line => line.Split(':')[0]))
            {
                // Each attribute gets one replace block with all its values; for example, "a: 1",
                // "a: 2" and "b: 3" give "replace: a\na: 1\na: 2\n-\nreplace: b\nb: 3\n-\n".
                ldif += $"replace: {attribute.Key}\n{string.Join("\n", attribute)}\n-\n";
            }
            Ldap("modify", ldif);
        }

        /// <summary>
        /// The values of an attribute of this computer, read back with ldapsearch.
        /// </summary>
        public static string[] Read(string attribute)
        {
            // -LLL drops comments and the version line, ldif-wrap=no keeps long values on one
            // line, and -s base reads only this entry.
            string output = Shell("ldapsearch", $"-x -H ldap://127.0.0.1 -LLL -o ldif-wrap=no -b {Dn} -s base {attribute}").Output;
            // Keeps only lines of the form "name: value", so an absent attribute gives an empty
            // array.
            return Array.ConvertAll(Array.FindAll(output.Split('\n'), line => line.StartsWith(attribute + ": ")), line => line.Substring(attribute.Length + 2));
        }

        public static void SetRegistry(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Zallario"))
            {
                key.SetValue(name, value);
            }
        }

        public static JObject Machine
        {
            // Every get re-reads the file, and set overwrites the whole file, so a change to a
            // returned JObject only persists when it is assigned back.
            get { return JObject.Parse(File.ReadAllText(Path.Combine(State, "machine.json"))); }
            set { File.WriteAllText(Path.Combine(State, "machine.json"), value.ToString()); }
        }

        public static void SetMachine(string name, JToken value)
        {
            // A read-modify-write of machine.json: a single key is replaced and the rest of the
            // state is kept.
            JObject machine = Machine;
            machine[name] = value;
            Machine = machine;
        }
    }
}
