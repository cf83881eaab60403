/*
 * A command-line agent that parses one verb and dispatches it to a handler whose return value
 * becomes the process exit code. The run verb drives StartLogic from a timer, once at start and
 * then hourly, until Ctrl+C. StartLogic records the version, may hand off to a cloud install by
 * domain, checks for updates and validates Active Directory information, stopping the tick if that
 * fails. It then reports details (at most once per five hours), timestamps, the user password and
 * BIOS steps. Most other verbs run one of those steps once and print a prefixed JSON
 * ProcessResponse; every handler replaces the shared static _logging first.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using CommandLine;
using Newtonsoft.Json;
using Tulpep.Zallario.Utils;
using Utils = Tulpep.Zallario.Utils;

namespace Tulpep.EvneRix
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the timer stays referenced for the life of the process; an
        /// unreferenced System.Threading.Timer can be collected and stop firing.
        /// </summary>
        static Timer executionInterval;
        /// <summary>
        /// Default logger, used until a verb handler replaces it; the unhandled-exception handler
        /// writes through whichever instance is current.
        /// </summary>
        static Utils.Logging _logging = new Utils.Logging(true, false);
        /// <summary>
        /// Next time at which StartLogic may report computer details; MinValue makes the first tick
        /// report, and being static it persists across ticks.
        /// </summary>
        static DateTime reportDetailsTime = DateTime.MinValue;
        /// <summary>
        /// Used by StartLogic to run the wmic domain query.
        /// </summary>
        static Utils.CommandExecutor _commandExecutor = new Utils.CommandExecutor();

        /// <summary>
        /// The crash handler is registered before parsing, so an exception escaping any verb
        /// handler is logged and ends the process with 1. MapResult calls the lambda matching the
        /// parsed verb type; any parse error, including help and version requests as the library
        /// reports them, yields 1.
        /// </summary>
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            return CommandLine.Parser.Default.ParseArguments<RunVerb, InstallVerb, UninstallVerb, UpdateVerb, IsAdInfoValidVerb, ReportDetailsToAdVerb,
                ChangeAdminPasswordVerb, CheckBiosPasswordVerb, ChangeBootOrderVerb, ChangeBiosPasswordVerb, GetBiosPasswordHistoryVerb, GetCurrentAdInformationVerb, InstallCloudVerb, CheckIfBiosHasPasswordVerb>
                (args).MapResult(
                (RunVerb opts) => RunAndReturnExitCode(opts),
                (InstallVerb opts) => InstallAndReturnExitCode(opts),
                (UninstallVerb opts) => UninstallAndReturnExitCode(opts),
                (UpdateVerb opts) => StartDownloadingUpdate(opts),
                (InstallCloudVerb opts) => StartDownloadingZallarioCloud(opts),
                (IsAdInfoValidVerb opts) => CheckIfADInformationIsValid(opts),
                (ReportDetailsToAdVerb opts) => ReportComputerDetailsToAd(opts),
                (ChangeAdminPasswordVerb opts) => ChengeUserPassword(opts),
                (CheckBiosPasswordVerb opts) => CheckIfBiosPasswordIsValid(opts),
                (ChangeBootOrderVerb opts) => ChangeBootOrder(opts),
                (ChangeBiosPasswordVerb opts) => ChangeBiosPassword(opts),
                (GetBiosPasswordHistoryVerb opts) => GetBiosPasswordHistory(opts),
                (GetCurrentAdInformationVerb opts) => GetCurrentInformationFromAd(opts),
                (CheckIfBiosHasPasswordVerb opts) => CheckIfBiosHasPassword(opts),
                errs => 1);
        }

        /// <summary>
        /// ExceptionObject.ToString() includes the type, message, stack and inner exceptions;
        /// Environment.Exit(1) then ends the process with a failure code.
        /// </summary>
        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logging.Error(e.ExceptionObject.ToString());
            Environment.Exit(1);
        }

        /// <summary>
        /// Needs administrator rights, otherwise returns 1 at once; on success it blocks until
        /// Ctrl+C and then returns 0.
        /// </summary>
        private static int RunAndReturnExitCode(RunVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);

            if (!WindowsService.IsAdministrator())
            {
                _logging.Info("Insufficient Privileges: You need to execute Zallario as Administrator.");
                return 1;
            }

            _logging.Info("Validating files...");
            WindowsService windowsService = new WindowsService(_logging);
            windowsService.UpdateWINSWIfExists();
            var exitEvent = new ManualResetEvent(false);

            // Setting Cancel stops the runtime from killing the process on Ctrl+C; the handler
            // only signals exitEvent, so Main unblocks and returns 0 normally.
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs eventArgs) {
                eventArgs.Cancel = true;
                exitEvent.Set();
            };

            // One hour, so the message prints 60 minutes.
            var longTime = TimeSpan.FromHours(1);
            _logging.Info(string.Format("Will contact active directory every {0} minutes. Press Ctrl + C if you want to stop the agent.", longTime.TotalMinutes));

            Actions actions = new Actions(_logging);
            // A dueTime of zero runs the first StartLogic immediately on a thread-pool thread,
            // then every hour; the state argument is null and unused.
            executionInterval = new Timer((e) =>
            {
                StartLogic(actions, windowsService);
            }, null, TimeSpan.Zero, longTime);

            GC.KeepAlive(executionInterval);
            // The main thread only waits here; all agent work happens in the timer callbacks.
            exitEvent.WaitOne();
            return 0;
        }

        /// <summary>
        /// Prints the serialized ProcessResponse and passes its ExitCode through as the process
        /// exit code, unlike the JSON-reporting verbs below, which return 0.
        /// </summary>
        private static int StartDownloadingUpdate(UpdateVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose, true);
            WindowsService windowsService = new WindowsService(_logging);
            Utils.Entities.ProcessResponse processResponse = windowsService.DownloadAgentUpdate();
            _logging.Print(JsonConvert.SerializeObject(processResponse));

            return processResponse.ExitCode;
        }

        /// <summary>
        /// Same pattern as the update verb, but the response comes from DownloadZallarioCloud.
        /// </summary>
        private static int StartDownloadingZallarioCloud(InstallCloudVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose, true);
            WindowsService windowsService = new WindowsService(_logging);
            Utils.Entities.ProcessResponse processResponse = windowsService.DownloadZallarioCloud();
            _logging.Print(JsonConvert.SerializeObject(processResponse));

            return processResponse.ExitCode;
        }

        /// <summary>
        /// Stops any existing service, extracts the service files, then runs uninstall, install and
        /// start in that order through the extracted executable, logging the output of the last
        /// two.
        /// </summary>
        private static int InstallAndReturnExitCode(InstallVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);

            if (!WindowsService.IsAdministrator())
            {
                _logging.Info("Insufficient Privileges: You need to execute Zallario as Administrator.");
                return 1;
            }

            WindowsService windowsService = new WindowsService(_logging);

            if (windowsService.ServiceExists())
            {
                _logging.Info("Stopping old Zallario installations...");
                if (windowsService.ServiceExists())
                {
                    windowsService.StopService();
                }
            }

            // On extraction failure it returns 1 before any registration change, so a previously
            // installed service is left stopped but still registered.
            if (!windowsService.ExtractServiceFiles())
            {
                _logging.Error("Error extrating required files");
                return 1;
            }

            // The uninstall output is ignored, since it is expected to fail when no earlier
            // registration exists.
            windowsService.ExecuteServiceExe("uninstall"); //In case InstallUtil executed correctly but service was newer started
            _logging.Info(windowsService.ExecuteServiceExe("install"));
            _logging.Info(windowsService.ExecuteServiceExe("start"));
            return 0;
        }

        /// <summary>
        /// Files are extracted even for removal because the uninstall command runs through the
        /// extracted service executable.
        /// </summary>
        private static int UninstallAndReturnExitCode(UninstallVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);

            if (!WindowsService.IsAdministrator())
            {
                _logging.Info("Insufficient Privileges: You need to execute Zallario as Administrator.");
                return 1;
            }

            WindowsService windowsService = new WindowsService(_logging);

            if (windowsService.ServiceExists())
            {
                _logging.Info("Stopping old Zallario installations...");
                if (windowsService.ServiceExists())
                {
                    windowsService.StopService();
                }
            }

            if (!windowsService.ExtractServiceFiles())
            {
                _logging.Error("Failed extrating required files");
                return 1;
            }

            _logging.Info(windowsService.ExecuteServiceExe("uninstall"));
            return 0;
        }

        /// <summary>
        /// One agent cycle; steps after the AD check run only when that check returns OK.
        /// </summary>
        private static void StartLogic(Actions actions, WindowsService windowsService)
        {
            _logging.Info("\tExecute Zallario");

            // The installed version is written on every tick, before any step that can return
            // early.
            string version = actions.GetCurrentVersion();
            Utils.RegKeys.SetZallarioRegistrySetting("AgentVersionInstalled", version);

            try
            {
                var response = _commandExecutor.ExecuteCommand("wmic computersystem get domain");
                if (response.ExitCode == 0)
                {
                    // wmic prints a header line and then the value, so index 1 takes the second
                    // line, lowercased to match the dictionary keys. Output with fewer than two
                    // lines throws here and is handled by the catch below.
                    string domain = response.StdOutput.Split('\n')[1].ToLower();
                    IDictionary<string, string> redirectDomains = new Dictionary<string, string>();
                    //-> Here you can add devices to redirect to BG-Cloud
                    if (redirectDomains.ContainsKey(domain))
                    {
                        // A matching domain installs the cloud variant with the mapped value and
                        // ends the tick, skipping updates, AD validation and all reporting.
                        windowsService.InstallZallarioCloud(redirectDomains[domain]);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Empty;
                string stackTrace = string.Empty;

                // Walks the InnerException chain, appending each message and stack trace followed
                // by a dashed separator line. After logging, the tick continues with the update
                // check.
                while (ex != null)
                {
                    message += ex.Message + Environment.NewLine;
                    message += "-------------" + Environment.NewLine;
                    stackTrace += ex.StackTrace + Environment.NewLine;
                    stackTrace += "-------------" + Environment.NewLine;
                    ex = ex.InnerException;
                }

                _logging.Error("\tError validating Zallario Cloud installation: " + message + "\n\n\tStack trace: " + stackTrace);
            }

            // Reached whether or not the domain query succeeded, unless the redirect branch
            // returned.
            windowsService.CheckForUpdates();

            var isADInformationValid = actions.IsADInformationValid(Environment.MachineName);
            // Any result other than OK ends the tick here: no timestamp, password or BIOS work is
            // done.
            if (isADInformationValid != (int)ADValidation.OK)
            {
                return;
            }

            // CompareTo < 0 means the stored time is in the past. Example: a tick at 09:00 reports
            // and sets 14:00; the ticks at 10:00 through 13:00 skip, and the next report comes at
            // the first tick after 14:00.
            if (reportDetailsTime.CompareTo(DateTime.Now) < 0)
            {
                // The next time is set before reporting, so a failed report still waits five hours
                // before it is retried.
                reportDetailsTime = DateTime.Now.AddHours(5);
                actions.ReportComputerDetails(Environment.MachineName, version);
                Utils.RegKeys.SetZallarioRegistrySetting("AgentVersionExecuted", version, "");
            }

            actions.ReportExecutionTimestamp(Environment.MachineName);
            actions.HandleChangeUserPassword(Environment.MachineName);

            if (!actions.IsBiosExcluded())
            {
                var passwordValidationResponse = actions.HandleBiosPasswordValidation(Environment.MachineName);
                // Boot order and BIOS password changes run only when validation returned a result,
                // the BIOS has a password and that password is valid; both calls get the
                // AdPassword from the same validation, boot order first.
                if (passwordValidationResponse != null && passwordValidationResponse.HasPasswordInBios && passwordValidationResponse.IsValid)
                {
                    actions.HandleBootOrderModification(Environment.MachineName, passwordValidationResponse.AdPassword);
                    actions.HandleBiosPasswordModification(Environment.MachineName, passwordValidationResponse.AdPassword);
                }
            }
            // Runs every tick after a successful AD check, even when the BIOS is excluded.
            actions.ReportBiosPasswordHistory(Environment.MachineName);

            _logging.Info("\tZallario ended");
        }

        /// <summary>
        /// The AD validation code itself becomes the JSON ExitCode while the process returns 0;
        /// only OK also records the execution timestamp, and unlisted codes leave StdOutput empty.
        /// </summary>
        private static int CheckIfADInformationIsValid(IsAdInfoValidVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            int isADInformationValid = actions.IsADInformationValid(Environment.MachineName);

            string stdOutput = "";
            switch (isADInformationValid)
            {
                case (int)ADValidation.OK:
                    actions.ReportExecutionTimestamp(Environment.MachineName);
                    stdOutput = "Active Directory information is valid.";
                    break;

                case (int)ADValidation.NOT_REGISTERED:
                    stdOutput = "Active Directory information is outdated or invalid.";
                    break;

                case (int)ADValidation.DOMAIN_NOT_FOUND:
                    stdOutput = "Error connecting to Active Directory.";
                    break;
            }

            Utils.Entities.ProcessResponse generalProcessResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = isADInformationValid,
                StdOutput = stdOutput
            };

            // Output is the constant prefix immediately followed by the JSON object.
            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(generalProcessResponse));
            return 0;
        }

        /// <summary>
        /// The version comes from the command-line option rather than from GetCurrentVersion as in
        /// StartLogic; StdOutput holds "True" or "False".
        /// </summary>
        private static int ReportComputerDetailsToAd(ReportDetailsToAdVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            bool response = actions.ReportComputerDetails(Environment.MachineName, opts.version);

            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = response ? 0 : 1,
                StdOutput = response.ToString()
            };

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// ExpirateNow is passed through to HandleChangeUserPassword; the boolean result maps to
        /// ExitCode 0 or 1.
        /// </summary>
        private static int ChengeUserPassword(ChangeAdminPasswordVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            bool response = actions.HandleChangeUserPassword(Environment.MachineName, opts.ExpirateNow);

            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = response ? 0 : 1,
                StdOutput = response.ToString()
            };
            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// When the BIOS is excluded, ExitCode stays 1 and StdOutput is "False". Otherwise ExitCode
        /// is OK's numeric value for a non-null result, else 1, and StdOutput carries the result as
        /// nested JSON, the string "null" when it is null.
        /// </summary>
        private static int CheckIfBiosPasswordIsValid(CheckBiosPasswordVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse { ExitCode = 1 };

            if (actions.IsBiosExcluded())
            {
                sendResponse.StdOutput = false.ToString();
                _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
                return 0;
            }

            Utils.Entities.BiosPasswordValidation passwordValidationResponse = actions.HandleBiosPasswordValidation(Environment.MachineName);

            sendResponse.ExitCode = passwordValidationResponse != null ? (int)ADValidation.OK : 1;
            sendResponse.StdOutput = JsonConvert.SerializeObject(passwordValidationResponse);

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// Uses the password from the command line and does no validation step first, unlike
        /// StartLogic; the exclusion check still applies.
        /// </summary>
        private static int ChangeBootOrder(ChangeBootOrderVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse { ExitCode = 1 };

            if (actions.IsBiosExcluded())
            {
                sendResponse.StdOutput = false.ToString();
                _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
                return 0;
            }

            bool response = actions.HandleBootOrderModification(Environment.MachineName, opts.Password);

            sendResponse.ExitCode = response ? 0 : 1;
            sendResponse.StdOutput = response.ToString();

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// Same flow as ChangeBootOrder: exclusion check, then the modification with the
        /// command-line password.
        /// </summary>
        private static int ChangeBiosPassword(ChangeBiosPasswordVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse { ExitCode = 1 };

            if (actions.IsBiosExcluded())
            {
                sendResponse.StdOutput = false.ToString();
                _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
                return 0;
            }

            bool response = actions.HandleBiosPasswordModification(Environment.MachineName, opts.Password);

            sendResponse.ExitCode = response ? 0 : 1;
            sendResponse.StdOutput = response.ToString();

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// The history list is sent as a JSON array inside StdOutput; a null list gives "null" and
        /// ExitCode 1.
        /// </summary>
        private static int GetBiosPasswordHistory(GetBiosPasswordHistoryVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            List<string> adPasswords = actions.ReportBiosPasswordHistory(Environment.MachineName);

            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = adPasswords != null ? 0 : 1,
                StdOutput = JsonConvert.SerializeObject(adPasswords)
            };

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// A null AdInformation gives ExitCode 1 and StdOutput "null"; otherwise the object is
        /// serialized as nested JSON.
        /// </summary>
        private static int GetCurrentInformationFromAd(GetCurrentAdInformationVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            Utils.Entities.AdInformation adInformation = actions.HandleGetCurrentInformationFromAd(Environment.MachineName);

            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = adInformation != null ? 0 : 1,
                StdOutput = JsonConvert.SerializeObject(adInformation)
            };

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }

        /// <summary>
        /// No exclusion check here; HasError alone decides ExitCode, and Output is passed through
        /// as StdOutput unchanged.
        /// </summary>
        private static int CheckIfBiosHasPassword(CheckIfBiosHasPasswordVerb opts)
        {
            _logging = new Utils.Logging(opts.Verbose);
            Actions actions = new Actions(_logging);
            Utils.Entities.PasswordInBios passwordInBios = actions.HandleCheckIfBiosHasPassword(false);

            Utils.Entities.ProcessResponse sendResponse = new Utils.Entities.ProcessResponse
            {
                ExitCode = passwordInBios.HasError ? 1 : 0,
                StdOutput = passwordInBios.Output
            };

            _logging.Print(Constants.BoardegentCloudResponse + JsonConvert.SerializeObject(sendResponse));
            return 0;
        }
    }
}
