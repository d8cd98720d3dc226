using System.Diagnostics;

namespace BackupManager.Infrastructure.Updates;

/// <summary>Запуск скачанного и проверенного установщика.</summary>
public interface IInstallerLauncher
{
    void Launch(string installerPath, string logPath);
}

/// <summary>Запускает установщик тихо, с журналом установки в <c>logPath</c>.</summary>
public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    public void Launch(string installerPath, string logPath) =>
        Process.Start(new ProcessStartInfo(installerPath, $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{logPath}\"")
        {
            UseShellExecute = true
        })?.Dispose();
}
