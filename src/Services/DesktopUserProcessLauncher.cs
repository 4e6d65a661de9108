/*
 * Launches a program with a copy of the token held by the process that owns the shell window, not
 * with the caller's own token. TryStart runs a fixed chain of Win32 calls: find the shell window,
 * get its process id, open that process, open its token, duplicate it as a primary token, then
 * create the process with it. Each failed step returns through Fail, which puts the last Win32
 * error into the out parameter, and the finally block closes whichever of the three handles were
 * opened.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace evvoVel.Services;

/// <summary>
/// Starts a process as the signed-in desktop user from an elevated process, with the token of
/// the shell (Explorer) window's process, so the installer's post-install start does not leave
/// the client running as administrator.
/// </summary>
public static class DesktopUserProcessLauncher
{
    /// <summary>
    /// Access rights passed to OpenProcess, OpenProcessToken and DuplicateTokenEx, plus the
    /// impersonation level and token type asked for in the duplicate.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAdjustSessionId = 0x0100;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    /// <summary>
    /// On success <paramref name="processId"/> is the new process's id; on failure it holds the
    /// Win32 error code of the step that failed.
    /// </summary>
    public static bool TryStart(string fileName, string arguments, string workingDirectory, out int processId)
    {
        processId = 0;
        // Handles start at zero so the finally block can tell which ones were opened and close
        // only those.
        nint process = 0, shellToken = 0, primaryToken = 0;
        try
        {
            var shellWindow = GetShellWindow();
            if (shellWindow == 0 || GetWindowThreadProcessId(shellWindow, out var shellProcessId) == 0)
                return Fail(out processId);

            process = OpenProcess(ProcessQueryLimitedInformation, false, shellProcessId);
            // Limited query access to the shell process is enough to open its token, and the token
            // is opened only to be duplicated.
            if (process == 0 || !OpenProcessToken(process, TokenDuplicate, out shellToken))
                return Fail(out processId);

            // Starting a process needs a primary token, so the shell's token is copied as one with
            // the query, duplicate and assign-primary rights that CreateProcessWithTokenW uses.
            if (!DuplicateTokenEx(shellToken,
                    TokenQuery | TokenDuplicate | TokenAssignPrimary | TokenAdjustDefault | TokenAdjustSessionId,
                    0, SecurityImpersonation, TokenPrimary, out primaryToken))
                return Fail(out processId);

            // cb must hold the structure's size and every other field stays zero. The file name is
            // quoted as the first token of the command line, so a path with spaces such as
            // C:\Program Files\a.exe stays one argument.
            var startupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
            // The command line is passed as a writable buffer, since the call may modify it.
            var commandLine = new StringBuilder($"\"{fileName}\" {arguments}");
            if (!CreateProcessWithTokenW(primaryToken, 0, fileName, commandLine, 0, 0, workingDirectory,
                    ref startupInfo, out var processInformation))
                return Fail(out processId);

            // Only the id is handed back, so both handles to the new process and its thread are
            // closed here instead of being kept open.
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            processId = processInformation.dwProcessId;
            return true;
        }
        finally
        {
            if (primaryToken != 0) CloseHandle(primaryToken);
            if (shellToken != 0) CloseHandle(shellToken);
            if (process != 0) CloseHandle(process);
        }
    }

    /// <summary>
    /// Reads the error recorded by the last imported call made with SetLastError = true, so it must
    /// run right after the failing step.
    /// </summary>
    private static bool Fail(out int errorCode)
    {
        errorCode = Marshal.GetLastWin32Error();
        return false;
    }

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(nint token, uint logonFlags, string applicationName,
        StringBuilder commandLine, uint creationFlags, nint environment, string currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Passed by reference to native code, so the field order and sizes must match the native
    /// startup structure; CharSet.Unicode marshals the strings as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    /// <summary>
    /// Filled in by CreateProcessWithTokenW with the new process's and thread's handles and ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
