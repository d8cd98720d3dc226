/*
 * Freezes and thaws every thread of a process through NtSuspendProcess and NtResumeProcess in
 * ntdll, and does nothing for a process that has already exited.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BackupManager.Core.Services;

internal static class ProcessSuspension
{
    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    public static void Suspend(Process process)
    {
        if (process.HasExited)
            return;
        // RunningBackup's IsPaused guard keeps each suspend matched by a single resume.
        NtSuspendProcess(process.Handle);
    }

    public static void Resume(Process process)
    {
        if (process.HasExited)
            return;
        NtResumeProcess(process.Handle);
    }
}
