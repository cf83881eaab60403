/*
 * Manages a locally installed Windows service wrapper and the agent executable it runs. It writes
 * the wrapper executable and its XML configuration from embedded resources, drives the wrapper
 * through command-line arguments, and replaces either file when its content differs from the
 * embedded copy. CheckForUpdates first runs a copy of the agent as the logged-on user to ask
 * whether an update exists, then downloads and verifies the new agent itself before swapping
 * executables and restarting the service. InstallZallarioCloud uses the same user-copy pattern
 * before downloading and running a separate installer. Downloads report through a ProcessResponse
 * whose ExitCode holds an UpdateResponse value and whose StdOutput carries the downloaded file
 * path on success.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Tulpep.EvneRix.Properties;
using Tulpep.Zallario.Utils;
using Tulpep.Zallario.Utils.Entities;
using Tulpep.Zallario.Utils.Enums;
using Tulpep.Zallario.Utils.Helpers;

namespace Tulpep.EvneRix
{
    /// <summary>
    /// Holds no state beyond the three collaborators below, so each public method can be called on
    /// its own. Methods that run the wrapper expect it at Constants.ServicePath, where
    /// ExtractServiceFiles writes it.
    /// </summary>
    class WindowsService
    {
        /// <summary>
        /// Shared logger. The same instance is handed to WinApiCall, and to the Actions and
        /// FileHelper objects created inside the methods, so their output lands in one log.
        /// </summary>
        private Logging _logging;
        /// <summary>
        /// Runs commands in the logged-on user's session. Its result is a pair: the first item is
        /// tested as success, and the second carries the ProcessResponse with the output.
        /// </summary>
        private WinApiCall _winApiCall;
        /// <summary>
        /// Runs commands in the service's own context, unlike _winApiCall.
        /// </summary>
        private CommandExecutor _commandExecutor;

        public WindowsService(Logging logging)
        {
            this._logging = logging;
            this._winApiCall = new WinApiCall(logging);
            this._commandExecutor = new CommandExecutor();
        }

        /// <summary>
        /// Builds the wrapper configuration by filling the {PROXYSERVER} placeholder of the
        /// embedded template. A stored proxy such as host:8080 becomes the attribute text
        /// proxy="host:8080", and a missing or empty setting removes the placeholder entirely. The
        /// output depends only on the template and that registry value, which lets
        /// UpdateWINSWConfigurationIfExists compare it as a string with the file on disk.
        /// </summary>
        public string GetServiceXMLConfiguration()
        {
            // The null-conditional keeps a null setting from throwing; a null result then falls
            // into the empty branch below.
            var proxy = RegKeys.GetZallarioRegistrySetting("AutoUpdateProxy", String.Empty)?.ToString();

            if (String.IsNullOrEmpty(proxy))
            {
                proxy = String.Empty;
            }
            else
            {
                proxy = $"proxy=\"{proxy}\"";
            }

            return Resources.ServiceConfiguration.Replace("{PROXYSERVER}", proxy);
        }

        /// <summary>
        /// True only when both the wrapper executable and its configuration exist; the agent
        /// executable is not checked.
        /// </summary>
        public Boolean ServiceExists()
        {
            return File.Exists(Constants.ServicePath) && File.Exists(Constants.ServiceXMLPath);
        }

        /// <summary>
        /// Asks the wrapper to stop and wait. When the returned text contains the argument word
        /// itself, a plain stop is sent and the method pauses five seconds before returning to the
        /// caller.
        /// </summary>
        public void StopService()
        {
            string serviceStatus = this.ExecuteServiceExe("stopwait");

            if (serviceStatus.Contains("stopwait"))
            {
                this.ExecuteServiceExe("stop");
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Lays out a fresh install: it creates the install directory, copies the currently running
        /// assembly to the agent path, and writes the wrapper executable and the generated
        /// configuration. It returns true only if all three files exist afterwards; an I/O error on
        /// any step throws to the caller instead.
        /// </summary>
        public Boolean ExtractServiceFiles()
        {
            Directory.CreateDirectory(Constants.ServiceInstallPath);
            // Overwrite is true, so rerunning the install replaces an existing agent copy.
            File.Copy(Assembly.GetExecutingAssembly().Location, Constants.AgentInstallPath, true);
            File.WriteAllBytes(Constants.ServicePath, Resources.ZallarioService);
            File.WriteAllText(Constants.ServiceXMLPath, GetServiceXMLConfiguration());

            return File.Exists(Constants.AgentInstallPath) && File.Exists(Constants.ServicePath) && File.Exists(Constants.ServiceXMLPath);
        }

        /// <summary>
        /// Runs the wrapper executable hidden and without the shell, so that both streams can be
        /// redirected, and blocks until it exits. It returns the trimmed standard error when that
        /// has any text, and otherwise the trimmed standard output, so callers get a single message
        /// string.
        /// </summary>
        public String ExecuteServiceExe(string arguments)
        {
            using (Process windowsService = new Process())
            {
                windowsService.StartInfo.FileName = Constants.ServicePath;
                windowsService.StartInfo.Arguments = arguments;
                windowsService.StartInfo.RedirectStandardOutput = true;
                windowsService.StartInfo.RedirectStandardError = true;
                windowsService.StartInfo.UseShellExecute = false;
                windowsService.StartInfo.CreateNoWindow = true;
                windowsService.Start();
                windowsService.WaitForExit();

                var stdOutput = windowsService.StandardOutput.ReadToEnd().Trim();
                var stdError = windowsService.StandardError.ReadToEnd().Trim();

                return stdError.Length > 0 ? stdError : stdOutput;
            }
        }

        /// <summary>
        /// Rewrites the configuration only when the file exists and differs from the freshly
        /// generated text, for example after the proxy setting changed. It returns true only when
        /// it wrote the file, which tells UpdateWINSWIfExists that a restart is needed.
        /// </summary>
        public Boolean UpdateWINSWConfigurationIfExists()
        {
            if (!File.Exists(Constants.ServiceXMLPath))
            {
                return false;
            }

            var value = GetServiceXMLConfiguration();
            var currentValue = File.ReadAllText(Constants.ServiceXMLPath);

            if (!value.Equals(currentValue))
            {
                File.WriteAllText(Constants.ServiceXMLPath, value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the MD5 digests of the wrapper on disk and the embedded wrapper. On a mismatch
        /// it moves the current file to the temp path and writes the embedded bytes in its place.
        /// It returns true only when it replaced the file, and false when the wrapper is absent, so
        /// a missing install is never created here.
        /// </summary>
        public Boolean UpdateWINSWExecutableIfExists()
        {
            // File.Move throws if its destination already exists, so the leftover from a previous
            // replacement is removed before anything else.
            if (File.Exists(Constants.ServiceTempPath))
            {
                File.Delete(Constants.ServiceTempPath);
            }

            if (!File.Exists(Constants.ServicePath))
            {
                return false;
            }

            string fileHash;
            string embeddedHash;
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(Constants.ServicePath))
                {
                    var hash = md5.ComputeHash(stream);
                    // Both digests go through the same formatting, lowercase hex with no dashes,
                    // so equal content yields equal strings.
                    fileHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
                using (var stream = new MemoryStream(Resources.ZallarioService))
                {
                    var hash = md5.ComputeHash(stream);
                    embeddedHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }

            if (!fileHash.Equals(embeddedHash))
            {
                // The existing wrapper is renamed rather than overwritten, so the new bytes are
                // written to a path the old file no longer occupies.
                File.Move(Constants.ServicePath, Constants.ServiceTempPath);
                File.WriteAllBytes(Constants.ServicePath, Resources.ZallarioService);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Brings an existing wrapper and its configuration in line with the embedded copies, and
        /// restarts the service once if either changed. Both update calls run before the check, so
        /// a changed executable does not skip the configuration update. Errors are logged and never
        /// rethrown.
        /// </summary>
        public void UpdateWINSWIfExists()
        {
            try
            {
                var executableUpdated = this.UpdateWINSWExecutableIfExists();
                var serviceConfigurationUpdated = this.UpdateWINSWConfigurationIfExists();

                if (executableUpdated || serviceConfigurationUpdated)
                {
                    // Runs at most once, even when both files changed.
                    this.ExecuteServiceExe("restart!");
                }
            }
            catch (Exception ex)
            {
                String message = String.Empty;
                String stackTrace = String.Empty;
                // Walks the inner-exception chain. An exception wrapping one inner exception
                // yields two message blocks and two stack-trace blocks, each followed by a dashed
                // separator line.
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }
                _logging.Error($"Warning: {message}\n\nStack trace: {stackTrace}");
            }
        }

        /// <summary>
        /// Reads the release manifest and compares its version with the running agent. It then
        /// downloads the new executable and checks it against the manifest's SHA-512 value. On
        /// success StdOutput holds the downloaded path and ExitCode is UpdateDownloaded;
        /// NoUpdateRequired and GeneralError return early with a message. Exceptions are caught and
        /// turned into a GeneralError response, so callers only inspect the result.
        /// </summary>
        public ProcessResponse DownloadAgentUpdate()
        {
            ProcessResponse response = new ProcessResponse();

            try
            {
                // Get latest.yml
                string fileContent = null;
                var httpWebRequest = WebRequest.Create("https://agent.updates.example/latest.yml");
                using (var httpWebResponse = httpWebRequest.GetResponse())
                {
                    using (var responseStream = httpWebResponse.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(responseStream);
                        fileContent = sr.ReadToEnd();
                        sr.Dispose();
                    }
                }
                if (string.IsNullOrEmpty(fileContent))
                {
                    response.StdError = "Error getting Agent information from server.";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }

                // Set up versions
                var latest = fileContent.Split('\n');
                // The manifest is searched line by line and the first line containing the key
                // wins. Its value is whatever remains after the "version: " prefix is removed.
                var versionNode = latest.FirstOrDefault(x => x.Contains("version:"));
                if (string.IsNullOrEmpty(versionNode))
                {
                    response.StdError = "Error getting the latest Agent version.";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }
                // A manifest line "version: 2.1.0" gives Version 2.1.0. Text that Version cannot
                // parse throws and ends in the catch below as GeneralError.
                Version downloadedVersion = new Version(versionNode.Replace("version: ", string.Empty));
                Actions actions = new Actions(_logging);
                Version currentVersion = new Version(actions.GetCurrentVersion());

                // Equal or older versions stop here. With 2.1.0 on the server and 2.1.0 running,
                // CompareTo returns 0 and no download is made.
                if (downloadedVersion.CompareTo(currentVersion) <= 0)
                {
                    response.StdOutput = $"{currentVersion} is the lastest version.";
                    response.ExitCode = UpdateResponse.NoUpdateRequired.GetHashCode();
                    return response;
                }

                // Set up sha and paths
                var shaNode = latest.FirstOrDefault(x => x.Contains("sha512:"));
                if (string.IsNullOrEmpty(shaNode))
                {
                    response.StdError = "Error getting the latest Agent checksum.";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }
                var appPath = Constants.AgentUpdateTempPath;
                // Creates the parent folder of the temp path so that WriteAllBytes below does not
                // fail on a missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(appPath));

                // Download new version
                var exeRequest = WebRequest.Create("https://agent.updates.example/EvneRix.exe");
                using (var exeResponse = exeRequest.GetResponse())
                {
                    using (var responseStream = exeResponse.GetResponseStream())
                    {
                        BinaryReader br = new BinaryReader(responseStream);
                        // Reads as many bytes as the response's declared Content-Length, and
                        // writes exactly what this read returned.
                        byte[] exeBytes = br.ReadBytes((Int32)exeResponse.ContentLength);
                        File.WriteAllBytes(appPath, exeBytes);
                        br.Dispose();
                    }
                }

                //Check hash
                string downloadedHash;
                using (SHA512 SHA512 = new SHA512Managed())
                {
                    using (FileStream fileStream = File.OpenRead(appPath))
                    {
                        // The digest is formatted as lowercase hex without dashes, so the manifest
                        // value must use the same form to match.
                        downloadedHash = BitConverter.ToString(SHA512.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
                    }
                }

                // The expected digest is the sha512 line with its "sha512: " prefix removed. Any
                // other difference in spacing or case makes the comparison fail, and the file is
                // not reported.
                String currentHash = shaNode.Replace("sha512: ", string.Empty);
                if (!downloadedHash.Equals(currentHash))
                {
                    response.StdError = "The update downloaded is corrupted or incomplete. Skipping installation...";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }

                // Success
                response.StdOutput = appPath;
                response.ExitCode = UpdateResponse.UpdateDownloaded.GetHashCode();
            }
            catch (Exception ex)
            {
                String message = String.Empty;
                String stackTrace = String.Empty;
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }
                response.StdError = $"Error updating the Agent: {message}\n\n\tStack trace: {stackTrace}";
                response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
            }

            return response;
        }

        /// <summary>
        /// Asks the update API for the installer that matches the OS bitness, downloads the file
        /// from the returned downloadUrl and checks its MD5 against the returned md5 field. Results
        /// follow the same ProcessResponse convention as DownloadAgentUpdate: the path in StdOutput
        /// with UpdateDownloaded, or a message with GeneralError, including for any caught
        /// exception.
        /// </summary>
        public ProcessResponse DownloadZallarioCloud()
        {
            ProcessResponse response = new ProcessResponse();

            try
            {
                // Get download info
                string fileContent = null;
                // The bitness of the operating system, not of this process, picks x64 or x86 in
                // the query.
                var os64 = Environment.Is64BitOperatingSystem;
                var httpWebRequest = WebRequest.Create($"https://api.updates.example/agent?channel=latest&platform=win32&arch={(os64 ? "x64" : "x86")}");
                using (var httpWebResponse = httpWebRequest.GetResponse())
                {
                    using (var responseStream = httpWebResponse.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(responseStream);
                        fileContent = sr.ReadToEnd();
                        sr.Dispose();
                    }
                }
                if (string.IsNullOrEmpty(fileContent))
                {
                    response.StdError = "Error connecting to Cloud Server.";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }

                // Set up variables
                var json = JObject.Parse(fileContent);
                // If the JSON lacks either field, the indexer returns null and ToString throws,
                // which lands in the catch. Fields that are present but empty are caught by the
                // check below.
                var url = json["downloadUrl"].ToString();
                var md5Server = json["md5"].ToString();
                if (String.IsNullOrEmpty(md5Server) || String.IsNullOrEmpty(url))
                {
                    response.StdError = "Error getting the Cloud Agent information.";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }
                var appPath = Constants.CloudAgentDownloadPath;
                Directory.CreateDirectory(Path.GetDirectoryName(appPath));

                // Download new version
                var exeRequest = WebRequest.Create(url);
                using (var exeResponse = exeRequest.GetResponse())
                {
                    using (var responseStream = exeResponse.GetResponseStream())
                    {
                        var fileHelper = new FileHelper(_logging);
                        BinaryReader br = new BinaryReader(responseStream);
                        // The body is read through FileHelper rather than by Content-Length, then
                        // written whole to the download path.
                        byte[] exeBytes = fileHelper.ReadAllBytes(br);
                        File.WriteAllBytes(appPath, exeBytes);
                        br.Dispose();
                    }
                }

                //Check hash
                string downloadedHash;
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(appPath))
                    {
                        var hash = md5.ComputeHash(stream);
                        downloadedHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
                // Compared with ordinal Equals against the local lowercase hex form, so the
                // server's value must be lowercase hex to pass.
                if (!downloadedHash.Equals(md5Server))
                {
                    response.StdError = "The Agent downloaded is corrupted or incomplete. Skipping installation...";
                    response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                    return response;
                }

                // Success
                response.StdOutput = appPath;
                response.ExitCode = UpdateResponse.UpdateDownloaded.GetHashCode();
            }
            catch (Exception ex)
            {
                var message = String.Empty;
                var stackTrace = String.Empty;
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }
                response.StdError = $"Error installing Cloud Version of the Agent: {message}\n\n\tStack trace: {stackTrace}";
                response.ExitCode = UpdateResponse.GeneralError.GetHashCode();
            }

            return response;
        }

        /// <summary>
        /// Periodic update check, done in a fixed order. First it cleans up the previous agent copy
        /// and skips the check if the last update was under two minutes ago. Next a copy of the
        /// agent runs as the logged-on user to report whether an update exists. Only then does the
        /// service download and verify the update itself, swap the executables, store the time and
        /// restart. All failures are logged and end the check without throwing.
        /// </summary>
        public void CheckForUpdates()
        {
            try
            {
                _logging.Info("\tCheck for updates...");

                // Cleanup
                if (File.Exists(Constants.AgentInstallOldTempPath))
                {
                    File.Delete(Constants.AgentInstallOldTempPath);
                }

                // Get last update time
                var lastUpdateTimeStamp = (string)RegKeys.GetZallarioRegistrySetting("LastUpdateTimeStampLocal", String.Empty);

                if (!string.IsNullOrEmpty(lastUpdateTimeStamp))
                {
                    DateTime updateDateTime = DateTimeHelper.StringtoDateTime(lastUpdateTimeStamp);
                    var WaitingTimeMinutes = 2;
                    // With a stored time of 10:00:00 and the current time 10:01:30, 10:02:00 is
                    // later than now, so CompareTo is positive and the check ends; at 10:02:01 it
                    // goes on.
                    if (updateDateTime.AddMinutes(WaitingTimeMinutes).CompareTo(DateTime.Now) > 0)
                    {
                        _logging.Info($"\tService updated in the last {WaitingTimeMinutes} minutes");
                        return;
                    }
                }
                // Copy exe for update in current user temp directory
                var userPathResponse = _winApiCall.ExecuteCommandAsUser("cmd.exe /d /s /c \"echo %localappdata%\"");
                if (!userPathResponse.Item1)
                {
                    _logging.Error($"\tError getting current user path: {userPathResponse.Item2.StdError}");
                    return;
                }
                var updateExePath = String.Empty;
                try
                {
                    // The output is cut at the first carriage return to keep only the echoed path
                    // line. The catch handles a null output or a path that Path.Combine rejects.
                    updateExePath = Path.Combine(userPathResponse.Item2.StdOutput.Split('\r')[0], "Zallario\\ZallarioUpdater.exe");
                }
                catch
                {
                    _logging.Error($"Error parsing user path response: {userPathResponse.Item2.StdOutput}");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(updateExePath));
                // Any older copy is deleted first, because File.Copy without overwrite throws when
                // the target exists.
                if (File.Exists(updateExePath))
                {
                    File.Delete(updateExePath);
                }
                File.Copy(Constants.AgentInstallPath, updateExePath);

                // Create update output file
                var result = _winApiCall.ExecuteCommandAsUser($"\"{updateExePath}\" update");
                if (!result.Item1)
                {
                    _logging.Error($"\tError starting update process: {result.Item2.StdError}");
                    return;
                }

                var processResponse = new ProcessResponse();
                try
                {
                    // Output that is not valid JSON becomes a GeneralError response carrying the
                    // raw text, so the next check logs it.
                    processResponse = JsonConvert.DeserializeObject<ProcessResponse>(result.Item2.StdOutput);
                }
                catch
                {
                    processResponse.StdError = $"Error parsing response: {result.Item2.StdOutput}";
                    processResponse.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                }

                // Check update info
                if (processResponse.ExitCode == UpdateResponse.GeneralError.GetHashCode())
                {
                    _logging.Error($"\t{processResponse.StdError}");
                    return;
                }
                // Any exit code other than GeneralError and NoUpdateRequired, such as
                // UpdateDownloaded, is treated as a go-ahead.
                if (processResponse.ExitCode == UpdateResponse.NoUpdateRequired.GetHashCode())
                {
                    return;
                }
                _logging.Info($"\tInstalling update");

                // Replace agent exe with the update that the service downloads and checks itself, as
                // the user can change the updater copy and what it prints
                processResponse = DownloadAgentUpdate();
                // A NoUpdateRequired result from this download also ends here; it is logged as an
                // error with its message taken from StdOutput.
                if (processResponse.ExitCode != UpdateResponse.UpdateDownloaded.GetHashCode())
                {
                    _logging.Error($"\t{processResponse.StdError}{processResponse.StdOutput}");
                    return;
                }
                var newAppPath = Path.GetFullPath(processResponse.StdOutput);
                // The current agent file is moved aside first, then the new one is moved onto the
                // freed path. The old copy is deleted by the cleanup at the start of the next
                // check.
                File.Move(Constants.AgentInstallPath, Constants.AgentInstallOldTempPath);
                File.Move(newAppPath, Constants.AgentInstallPath);

                // Set LastUpdateTimeStamp
                RegKeys.SetZallarioRegistrySetting("LastUpdateTimeStampLocal", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // Restart service
                ExecuteServiceExe("restart!");
            }
            catch (Exception ex)
            {
                String message = String.Empty;
                String stackTrace = String.Empty;
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }
                _logging.Error($"\tError updating the Agent: {message}\n\n\tStack trace: {stackTrace}");
            }
        }

        /// <summary>
        /// Installs the cloud agent for a company token. An invalid token throws before the try
        /// block, so the error reaches the caller instead of being logged. If the service named in
        /// the sc query already exists, the local service is disabled and stopped and nothing is
        /// installed. Otherwise the installer is downloaded, verified and run with the token; other
        /// failures are logged.
        /// </summary>
        public void InstallZallarioCloud(string companyToken)
        {
            // Accepts exactly 96 characters drawn from letters, digits and the five listed
            // symbols. A 95-character token, or one containing a space, is rejected.
            if (String.IsNullOrEmpty(companyToken) || companyToken.Length != 96
                || !companyToken.All(ch => Char.IsLetterOrDigit(ch) || "+/=_-".IndexOf(ch) >= 0))
            {
                throw new Exception($"Invalid company token: {companyToken}");
            }
            try
            {
                _logging.Info("\tStarting Zallario Cloud Installation...");

                // Check if ZallarioCloud is running or installed
                ProcessResponse ZallarioCloudService = _commandExecutor.ExecuteCommand("sc query \"vtulservice\"");
                // sc query exits with 0 when the named service is registered, and that is taken to
                // mean the cloud agent is installed.
                if (ZallarioCloudService.ExitCode == 0)
                {
                    _logging.Info("\tZallario Cloud is already installed");
                    // The local service is disabled before it is stopped, so it does not start
                    // again on reboot.
                    _commandExecutor.ExecuteCommand($"sc config \"ZallarioService\" start= disabled");
                    _commandExecutor.ExecuteCommand($"net stop ZallarioService");
                    return;
                }

                // Copy exe for install in current user temp directory
                var userPathResponse = _winApiCall.ExecuteCommandAsUser("cmd.exe /d /s /c \"echo %localappdata%\"");
                if (!userPathResponse.Item1)
                {
                    _logging.Error($"\tError getting current user path: {userPathResponse.Item2.StdError}");
                    return;
                }
                var installExePath = String.Empty;
                try
                {
                    installExePath = Path.Combine(userPathResponse.Item2.StdOutput.Split('\r')[0], "Zallario\\ZallarioUpdater.exe");
                }
                catch
                {
                    _logging.Error($"Error parsing user path response: {userPathResponse.Item2.StdOutput}");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(installExePath));
                if (File.Exists(installExePath))
                {
                    File.Delete(installExePath);
                }
                File.Copy(Constants.AgentInstallPath, installExePath);

                // Create install output file
                var result = _winApiCall.ExecuteCommandAsUser($"\"{installExePath}\" installcloud");
                if (!result.Item1)
                {
                    _logging.Error($"\tError starting install process: {result.Item2.StdError}");
                    return;
                }
                ProcessResponse processResponse = new ProcessResponse();
                try
                {
                    processResponse = JsonConvert.DeserializeObject<ProcessResponse>(result.Item2.StdOutput);
                }
                catch
                {
                    processResponse.StdError = $"Error parsing response: {result.Item2.StdOutput}";
                    processResponse.ExitCode = UpdateResponse.GeneralError.GetHashCode();
                }

                // Check update info
                if (processResponse.ExitCode == UpdateResponse.GeneralError.GetHashCode())
                {
                    _logging.Error($"\t{processResponse.StdError}");
                }
                // The setup that runs is the one that the service downloads and checks itself, as
                // the user can change the installer copy and what it prints
                var installResponse = DownloadZallarioCloud();
                // Only GeneralError stops here; on success StdOutput is the path of the verified
                // installer.
                if (installResponse.ExitCode == UpdateResponse.GeneralError.GetHashCode())
                {
                    _logging.Error($"\tFallback: {installResponse.StdError}");
                    return;
                }
                var installBinaryPath = installResponse.StdOutput;

                _logging.Info($"\tInstalling Zallario Cloud");
                // The token is passed unquoted on the command line. The validation at the top
                // limits it to characters without spaces or quotes.
                var commandExecuted = _commandExecutor.ExecuteCommand($"\"{installBinaryPath}\" install {companyToken}");
                if (commandExecuted.StdOutput.Length > 0)
                {
                    _logging.Info(commandExecuted.StdOutput);
                }
                // Standard error text is logged at Info level alongside standard output; neither
                // is treated as a failure.
                if (commandExecuted.StdError.Length > 0)
                {
                    _logging.Info(commandExecuted.StdError);
                }
            }
            catch (Exception ex)
            {
                String message = String.Empty;
                String stackTrace = String.Empty;
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }
                _logging.Error($"\tError installing Zallario Cloud: {message}\n\n\tStack trace: {stackTrace}");
            }
        }

        /// <summary>
        /// Static check of whether the current process identity belongs to the built-in
        /// Administrators role; the identity is disposed after the check.
        /// </summary>
        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
