/*
 * Starts a process as the user signed in at the physical console and captures its output. The
 * steps are to take that session's token, build the user's environment block, create pipes for
 * standard output and error, start the process on the interactive desktop, then read both pipes
 * and wait for the exit code. Each failing step throws, and the catch turns it into the returned
 * tuple. The finally block releases the token and environment block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Tulpep.Zallario.Utils.Entities;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Runs a command line in the session of the user at the console, from a service that runs as
    /// SYSTEM. Any failure, off Windows too, returns false with the error in StdError.
    /// </summary>
    public class WinApiCall
    {
        /// <summary>
        /// CREATE_NO_WINDOW: the console child gets no window.
        /// </summary>
        private const uint CreateNoWindow = 0x08000000;
        /// <summary>
        /// Required because CreateEnvironmentBlock builds a Unicode block.
        /// </summary>
        private const uint CreateUnicodeEnvironment = 0x00000400;
        /// <summary>
        /// STARTF_USESTDHANDLES makes the child use the output and error handles set in
        /// StartupInfo.
        /// </summary>
        private const int StartfUseStdHandles = 0x00000100;
        /// <summary>
        /// HANDLE_FLAG_INHERIT, cleared on the read ends so that the child inherits only the write
        /// ends.
        /// </summary>
        private const uint HandleFlagInherit = 0x00000001;
        private const uint Infinite = 0xFFFFFFFF;

        /// <summary>
        /// Mirrors STARTUPINFOW field by field; the Unicode charset matches the W form of
        /// CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Mirrors SECURITY_ATTRIBUTES; bInheritHandle makes the pipe handles it creates
        /// inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Needs the SE_TCB privilege, which a SYSTEM service has, and fails when no user is signed
        /// in at the console.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr readPipe, out IntPtr writePipe, ref SecurityAttributes attributes, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

        /// <summary>
        /// The command line is a StringBuilder because the Unicode form may write into that buffer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private Logging _logging;

        public WinApiCall(Logging logging)
        {
            _logging = logging;
        }

        public Tuple<bool, ProcessResponse> ExecuteCommandAsUser(string commandLine)
        {
            // Filled step by step, so the catch can return it with the error text.
            var response = new ProcessResponse();
            IntPtr token = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                {
                    throw new Exception("No user session: error " + Marshal.GetLastWin32Error());
                }
                if (!CreateEnvironmentBlock(out environment, token, false))
                {
                    throw new Exception("Error creating the user environment: " + Marshal.GetLastWin32Error());
                }

                // Both pipes share these attributes, so every new pipe handle starts inheritable;
                // CreateOutputPipe then clears that on each read end.
                var attributes = new SecurityAttributes { nLength = Marshal.SizeOf(typeof(SecurityAttributes)), bInheritHandle = true };
                CreateOutputPipe(ref attributes, out IntPtr outputRead, out IntPtr outputWrite);
                CreateOutputPipe(ref attributes, out IntPtr errorRead, out IntPtr errorWrite);

                // winsta0\default is the interactive desktop; only output and error are
                // redirected, so standard input stays a null handle.
                var startupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf(typeof(StartupInfo)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = StartfUseStdHandles,
                    hStdOutput = outputWrite,
                    hStdError = errorWrite
                };
                // inheritHandles true passes the pipe write ends to the child; with no application
                // name, the first token of the command line names the program.
                bool created = CreateProcessAsUser(token, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, true,
                    CreateNoWindow | CreateUnicodeEnvironment, environment, null, ref startupInfo, out ProcessInformation processInformation);
                // Saved at once, before CloseHandle can change the last error.
                int error = Marshal.GetLastWin32Error();
                // The write ends are closed here whether or not the process started; while this
                // process still held them, ReadToEnd would not reach end of file after the child
                // exits.
                CloseHandle(outputWrite);
                CloseHandle(errorWrite);
                // The read ends get owning SafeFileHandles before the created check, so they are
                // closed even when the start failed.
                using (var output = new StreamReader(new FileStream(new SafeFileHandle(outputRead, true), FileAccess.Read)))
                using (var errors = new StreamReader(new FileStream(new SafeFileHandle(errorRead, true), FileAccess.Read)))
                {
                    if (!created)
                    {
                        throw new Exception("Error starting the process as user: " + error);
                    }
                    // Standard error is drained on another task while standard output is read, so
                    // a child that fills one pipe cannot stall while the other is awaited.
                    Task<string> stdError = errors.ReadToEndAsync();
                    response.StdOutput = output.ReadToEnd();
                    WaitForSingleObject(processInformation.hProcess, Infinite);
                    GetExitCodeProcess(processInformation.hProcess, out int exitCode);
                    response.ExitCode = exitCode;
                    response.StdError = stdError.Result;
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                }
                return new Tuple<bool, ProcessResponse>(true, response);
            }
            catch (Exception ex)
            {
                // Any failure gives exit code 1, the exception message as StdError, and false as
                // the first item.
                response.ExitCode = 1;
                response.StdError = ex.Message;
                return new Tuple<bool, ProcessResponse>(false, response);
            }
            finally
            {
                // The zero checks skip handles never made because an earlier step failed.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }

        /// <summary>
        /// A pipe whose write end the child inherits and whose read end stays with this process.
        /// </summary>
        private static void CreateOutputPipe(ref SecurityAttributes attributes, out IntPtr readPipe, out IntPtr writePipe)
        {
            // The read end is made non-inheritable right after the pipe is created; the error code
            // is taken from whichever call failed.
            if (!CreatePipe(out readPipe, out writePipe, ref attributes, 0) || !SetHandleInformation(readPipe, HandleFlagInherit, 0))
            {
                throw new Exception("Error creating an output pipe: " + Marshal.GetLastWin32Error());
            }
        }
    }
}
