using System.Text.Json;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Models;
using BackupManager.Core.Security;
using BackupManager.Core.Services;
using BackupManager.Core.Utils;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service.Workers;

/// <summary>
/// Пока отчёты включены, каждые <c>ReportingSettings.UploadInterval</c> делает <see cref="BackupReport"/>
/// на каждый запуск, законченный после прошлого прохода, кладёт его в исходящие
/// (<c>State/outbox/reports</c>) и доставляет: в Центр, если отдельное хранилище — HubDirect; в папку,
/// если это сетевая папка; иначе, пока разрешено <c>FallbackToJobStorage</c>, в папку назначения
/// задания. Доставленный отчёт уходит из исходящих, недоставленный — по истечении <c>OutboxRetention</c>.
/// </summary>
public sealed class ReportUploadWorker(IAppPaths paths, ISettingsRepository settingsRepository, IHistoryStore history,
    ISecretStore secrets, AppVersion version, TimeProvider time, ILogger<ReportUploadWorker> logger) : BackgroundService
{
    private string Outbox => Path.Combine(paths.StateDirectory, "outbox", BackupReport.RemoteFolderName);
    private string PassFile => Path.Combine(paths.StateDirectory, "reports.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var settings = (await settingsRepository.GetAsync(stoppingToken)).Reporting;
            if (settings.Enabled)
                await RunPassAsync(settings, stoppingToken);
            await Task.Delay(settings.UploadInterval, time, stoppingToken);
        }
    }

    public async Task RunPassAsync(ReportingSettings settings, CancellationToken ct)
    {
        Directory.CreateDirectory(Outbox);
        var since = File.Exists(PassFile) ? JsonSerializer.Deserialize<DateTime>(File.ReadAllText(PassFile)) : DateTime.MinValue;
        var finished = history.GetLatest(-1).Where(h => h.EndTime > since).OrderBy(h => h.EndTime).ToList();
        foreach (var run in finished)
        {
            var report = ReportOf(run);
            await File.WriteAllTextAsync(Path.Combine(Outbox, report.BuildFileName()), JsonSerializer.Serialize(report), ct);
        }
        if (finished.Count > 0)
            File.WriteAllText(PassFile, JsonSerializer.Serialize(finished[^1].EndTime));

        using var hub = await HubDirectClient.ConnectAsync(settings.DedicatedStorage, secrets, ct);
        foreach (var file in Directory.GetFiles(Outbox, "*" + BackupReport.FileExtension))
        {
            try
            {
                if (await DeliverAsync(file, settings, hub, ct))
                {
                    File.Delete(file);
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
            {
                logger.LogWarning("Отчёт {Report} не доставлен: {Error}", Path.GetFileName(file), ex.Message);
            }
            if (time.GetUtcNow() - File.GetCreationTimeUtc(file) > settings.OutboxRetention)
            {
                File.Delete(file);
                logger.LogWarning("Отчёт {Report} не доставлен за {Retention} — удалён из исходящих", Path.GetFileName(file), settings.OutboxRetention);
            }
        }
    }

    private BackupReport ReportOf(BackupHistory run)
    {
        var status = BackupManagerService.ToBackupStatus(run.Status);
        return new BackupReport
        {
            ReportId = Guid.NewGuid(),
            CreatedAtUtc = time.GetUtcNow(),
            Kind = ReportKind.BackupRun,
            MachineName = Environment.MachineName,
            AppVersion = version.Value,
            JobId = run.JobId,
            JobName = run.JobName,
            RunId = run.Id,
            StartedAtUtc = run.StartTime.ToUniversalTime(),
            CompletedAtUtc = run.EndTime.ToUniversalTime(),
            Status = status,
            ErrorMessage = status == BackupStatus.Failed ? run.Message ?? $"code robocopy {run.ExitCode}" : null
        };
    }

    /// <summary>Истина, если отчёт доставлен; ложь, если доставлять некуда.</summary>
    private static async Task<bool> DeliverAsync(string file, ReportingSettings settings, HubDirectClient? hub, CancellationToken ct)
    {
        var name = Path.GetFileName(file);
        if (hub is not null)
        {
            await hub.PutAsync(BackupReport.RemoteFolderName, name, await File.ReadAllBytesAsync(file, ct), ct);
            return true;
        }
        string? folder = settings.DedicatedStorage is { Kind: StorageKind.NetworkShare } share
            ? share.Host.TrimEnd('\\', '/') + share.RemoteRootPath
            : settings.FallbackToJobStorage
                ? JobStore.Load().FirstOrDefault(j => j.Id == JsonSerializer.Deserialize<BackupReport>(File.ReadAllText(file))!.JobId)?.Destination
                : null;
        if (folder is null)
            return false;
        var target = Path.Combine(folder, BackupReport.RemoteFolderName);
        Directory.CreateDirectory(target);
        File.Copy(file, Path.Combine(target, name), overwrite: true);
        return true;
    }
}
