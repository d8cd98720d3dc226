using BackupManager.Application.Updates;
using Microsoft.Extensions.Hosting;

namespace BackupManager.Service.Workers;

/// <summary>Проверяет обновления при старте и затем каждые 6 часов; найденное обновление ставит.</summary>
public sealed class UpdateCheckWorker(UpdateService updates, TimeProvider time) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await updates.CheckAsync(stoppingToken);
            if (updates.State.CanInstall)
                await updates.InstallAsync(stoppingToken);
            await Task.Delay(Interval, time, stoppingToken);
        }
    }
}
