using System.Text.Json;
using BackupManager.Core;
using BackupManager.Core.Updates;
using BackupManager.Infrastructure.Updates;
using Microsoft.Extensions.Logging;

namespace BackupManager.Application.Updates;

public sealed record UpdateOptions
{
    public required SiteProduct Product { get; init; }
    public required string ProductName { get; init; }
    public required Version CurrentVersion { get; init; }
    /// <summary>Файл, где записана версия последнего запуска службы.</summary>
    public required string StateFile { get; init; }
    public required string DownloadDirectory { get; init; }
}

/// <summary>
/// Обновление службы: проверка манифеста на сайте, загрузка и сверка установщика, ожидание простоя
/// копий и клиентов, запуск установщика. Состояние для клиентов — <see cref="State"/>.
/// </summary>
public sealed class UpdateService(UpdateOptions options, IUpdateSource source, IInstallerLauncher launcher,
    BackupIdleGate idleGate, UpdateFolderGuard folderGuard, UpdateTrust trust, TimeProvider time,
    ILogger<UpdateService> logger, Func<int> connectedClients)
{
    private UpdateOffer? _offer;

    public UpdateInfo State { get; private set; } = new() { CurrentVersion = UpdateVersions.Format(options.CurrentVersion) };

    /// <summary>
    /// Истина при первом запуске после смены записанной версии (отработал установщик); записывает
    /// текущую версию.
    /// </summary>
    public bool RecordStartup()
    {
        var current = UpdateVersions.Format(options.CurrentVersion);
        var recorded = File.Exists(options.StateFile)
            ? JsonSerializer.Deserialize<StartupRecord>(File.ReadAllText(options.StateFile))?.Version
            : null;
        Directory.CreateDirectory(Path.GetDirectoryName(options.StateFile)!);
        File.WriteAllText(options.StateFile, JsonSerializer.Serialize(new StartupRecord(current)));
        return recorded is not null && recorded != current;
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        State = State with { Phase = UpdatePhase.Checking };
        try
        {
            var offer = await source.ReadOfferAsync(options.Product, trust, time.GetUtcNow(), ct);
            var newer = UpdateVersions.IsNewer(offer.Version, options.CurrentVersion);
            _offer = newer ? offer : null;
            State = State with
            {
                Phase = newer ? UpdatePhase.Available : UpdatePhase.Idle,
                AvailableVersion = newer ? offer.VersionText : null,
                AvailableReleaseDate = newer ? offer.ReleaseDate : null,
                LatestVersion = offer.VersionText,
                LastCheckedUtc = time.GetUtcNow(),
                LastCheckError = null,
                CanInstall = newer,
                CannotInstallReason = newer ? null : "Установлена последняя версия",
                Message = newer ? $"{options.ProductName} {offer.VersionText} доступна" : $"{options.ProductName}: установлена последняя версия"
            };
            logger.LogInformation("Проверка обновлений: {Message}", State.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _offer = null;
            State = State with
            {
                Phase = UpdatePhase.Failed, LastCheckedUtc = time.GetUtcNow(), LastCheckError = ex.Message,
                CanInstall = false, CannotInstallReason = ex.Message, Message = "Проверка обновлений не удалась"
            };
            logger.LogWarning("Проверка обновлений не удалась: {Error}", ex.Message);
        }
    }

    public async Task InstallAsync(CancellationToken ct)
    {
        if (_offer is not { } offer)
            return;
        try
        {
            var folder = folderGuard.Prepare(options.DownloadDirectory);
            State = State with { Phase = UpdatePhase.DownloadingInstaller, TotalBytes = offer.SizeBytes, DownloadedBytes = 0 };
            var installer = await source.DownloadInstallerAsync(offer, folder,
                new InlineProgress(received => State = State with { DownloadedBytes = received }), ct);

            State = State with { Phase = UpdatePhase.WaitingForBackups };
            logger.LogInformation("Обновление {Version} скачано и проверено; ждём окончания копий и отключения клиентов", offer.VersionText);
            await idleGate.WaitForIdleAsync(connectedClients, ct);

            var log = Path.Combine(folder, $"install-{offer.VersionText}.log");
            State = State with { Phase = UpdatePhase.Installing, InstallerLogPath = log };
            logger.LogInformation("Запуск установщика {Installer}, журнал {Log}", installer, log);
            launcher.Launch(installer, log);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            State = State with { Phase = UpdatePhase.Failed, LastCheckError = ex.Message, CanInstall = false, CannotInstallReason = ex.Message };
            logger.LogWarning("Обновление не установлено: {Error}", ex.Message);
        }
    }

    private sealed record StartupRecord(string Version);

    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
