using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Updates;

/// <summary>
/// Windows: запускает приложение в каждом активном сеансе пользователя (служба работает в сеансе 0
/// и окна открыть не может) — токеном пользователя сеанса, на его рабочем столе.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserSessionLauncher
{
    private const int WtsActive = 0;

    public static void LaunchInActiveSessions(string exePath, ILogger logger)
    {
        if (!File.Exists(exePath))
        {
            logger.LogWarning("Приложение {Path} не найдено — после обновления не перезапущено", exePath);
            return;
        }
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count))
        {
            logger.LogWarning("Сеансы пользователей не перечислены: ошибка {Error}", Marshal.GetLastWin32Error());
            return;
        }
        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WtsSessionInfo>(sessions + i * size);
                if (session.State == WtsActive)
                    Launch(exePath, session.SessionId, logger);
            }
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    private static void Launch(string exePath, int sessionId, ILogger logger)
    {
        if (!WTSQueryUserToken(sessionId, out var token))
        {
            logger.LogWarning("Токен сеанса {Session} не получен: ошибка {Error}", sessionId, Marshal.GetLastWin32Error());
            return;
        }
        try
        {
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            if (CreateProcessAsUser(token, exePath, $"\"{exePath}\"", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                    Path.GetDirectoryName(exePath), ref startup, out var process))
            {
                CloseHandle(process.hProcess);
                CloseHandle(process.hThread);
                logger.LogInformation("Приложение запущено в сеансе {Session}", sessionId);
            }
            else
            {
                logger.LogWarning("Приложение не запущено в сеансе {Session}: ошибка {Error}", sessionId, Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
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

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
