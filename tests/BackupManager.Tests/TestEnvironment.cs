/*
 * Test helpers: the repository root, the stand-ins of stubs/ on PATH, and the machine-wide data
 * folder that JobStore and BackupLog write to, emptied before a test that uses it. The tests share
 * that folder, so they run one at a time.
 */
using BackupManager.Core.Services;
using BackupManager.Core.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupManager.Tests;

internal static class TestEnvironment
{
    public static readonly string RepoRoot = FindRoot();

    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BackupManager");

    static TestEnvironment()
    {
        var stub = Path.Combine(RepoRoot, "stubs", "robocopy");
        Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Encodings.EnsureRegistered();
    }

    public static void ResetData()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BackupLog.FilePath)!);
        File.Delete(Path.Combine(DataFolder, "jobs.json"));
        File.Delete(BackupLog.FilePath);
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "bm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BackupManager.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("BackupManager.sln not found");
    }
}

/// <summary>Service folders in a temporary directory.</summary>
internal sealed class TempPaths : IAppPaths
{
    public string DataDirectory { get; } = TestEnvironment.TempFolder();
    public string LogsDirectory => Path.Combine(DataDirectory, "Logs");
    public string StateDirectory => Path.Combine(DataDirectory, "State");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(StateDirectory);
    }
}
