// Stand-in for the Windows service manager and the WinSW wrapper that the agent embeds as
// ZallarioService.exe. It reads the XML named like itself and keeps the service's state in a
// file beside itself: absent when not installed, else the pid of the running process (0 when
// stopped). "start" runs <executable> <arguments> in the background with mono, its output in
// <id>.out.log and <id>.err.log, so the caller's pipes close.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;

/// <summary>
/// Imitates the service commands that the agent issues. Main loads the XML named like the assembly,
/// and the commands read a state file beside it, in which Start and Stop record the pid. Unlike a
/// Windows service, the started program is a background mono or shell job, and whether it is
/// running is judged only by the existence of its /proc entry.
/// </summary>
static class ZallarioService
{
    static string _basePath;
    static string _statePath;
    static XmlDocument _configuration = new XmlDocument();

    static int Main(string[] args)
    {
        _basePath = Path.ChangeExtension(typeof(ZallarioService).Assembly.Location, null);
        _statePath = _basePath + ".state";
        _configuration.Load(_basePath + ".xml");
        string id = Setting("id");
        bool installed = File.Exists(_statePath);

        switch (args.Length > 0 ? args[0] : string.Empty)
        {
            case "install":
                if (installed)
                {
                    Console.Error.WriteLine("Service '" + id + "' is already installed.");
                    return 1;
                }
                File.WriteAllText(_statePath, "0");
                Console.WriteLine("Service '" + id + "' was installed successfully.");
                return 0;
            case "uninstall":
                if (!installed)
                {
                    Console.WriteLine("Service '" + id + "' is not installed.");
                    return 0;
                }
                Stop(true);
                File.Delete(_statePath);
                Console.WriteLine("Service '" + id + "' was uninstalled successfully.");
                return 0;
            case "start":
            case "restart!":
                if (!installed)
                {
                    Console.Error.WriteLine("Service '" + id + "' is not installed.");
                    return 1;
                }
                Stop(true);
                Start(id);
                return 0;
            case "stop":
                Stop(false);
                return 0;
            case "stopwait":
                Stop(true);
                return 0;
            case "status":
                Console.WriteLine(!installed ? "NonExistent" : RunningPid() > 0 ? "Started" : "Stopped");
                return 0;
            default:
                Console.Error.WriteLine("Commands: install, uninstall, start, stop, stopwait, restart!, status");
                return 1;
        }
    }

    static string Setting(string name)
    {
        XmlNode node = _configuration.SelectSingleNode("/service/" + name);
        return node == null ? string.Empty : node.InnerText.Trim();
    }

    static int RunningPid()
    {
        int pid;
        return File.Exists(_statePath) && int.TryParse(File.ReadAllText(_statePath), out pid) && pid > 0 && Directory.Exists("/proc/" + pid) ? pid : 0;
    }

    static void Start(string id)
    {
        string directory = Path.GetDirectoryName(_basePath);
        string executable = Setting("executable");
        string command = (executable.EndsWith(".exe") ? "mono " : string.Empty) + "'" + Path.Combine(directory, executable) + "' " + Setting("arguments");
        var shell = new ProcessStartInfo("/bin/sh", "-c \"" + command + " >>'" + id + ".out.log' 2>>'" + id + ".err.log' </dev/null & echo $!\"")
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (Process process = Process.Start(shell))
        {
            File.WriteAllText(_statePath, process.StandardOutput.ReadToEnd().Trim());
            process.WaitForExit();
        }
        Console.WriteLine("Service '" + id + "' started.");
    }

    static void Stop(bool wait)
    {
        int pid = RunningPid();
        if (pid == 0)
        {
            return;
        }
        // Only sends kill's default signal to the recorded pid; no service-manager stop request
        // takes place.
        Process.Start("kill", pid.ToString()).WaitForExit();
        while (wait && Directory.Exists("/proc/" + pid))
        {
            Thread.Sleep(100);
        }
        File.WriteAllText(_statePath, "0");
    }
}
