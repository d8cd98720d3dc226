using BackupManager.Application.Jobs;
using BackupManager.Core.Abstractions;
using BackupManager.Core.History;
using BackupManager.Core.Ipc;
using BackupManager.Core.Logging;
using BackupManager.Core.Users;
using BackupManager.Core.Utils;
using BackupManager.Infrastructure.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Службы ядра над каталогом данных: пути, настройки, история, секреты, блокировки заданий, часы.
    /// Настройки читаются сразу: от них зависят предел одновременных заданий и
    /// <see cref="HubJobsFeature.Enabled"/>, который Program.cs проверяет до сборки хоста.
    /// </summary>
    public static IServiceCollection AddBackupManager(this IServiceCollection services, string dataDirectory, string version)
    {
        var paths = new AppPaths();
        var settingsFile = Path.Combine(dataDirectory, "settings.json");
        var settings = JsonSettingsRepository.Read(settingsFile);
        HubJobsFeature.Enabled = settings.Reporting.AllowHubJobManagement;

        services.AddSingleton<IAppPaths>(paths);
        services.AddSingleton(new AppVersion(version));
        services.AddSingleton<ISettingsRepository>(new JsonSettingsRepository(settingsFile));
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(paths.StateDirectory, "secrets.json")));
        services.AddSingleton(new AppDatabase(dataDirectory));
        services.AddSingleton<IHistoryStore>(sp =>
        {
            AppLogger.Logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("BackupManager.History");
            return new HistoryStore(sp.GetRequiredService<AppDatabase>());
        });
        services.AddSingleton(new JobLockManager(settings.Scheduler.MaxConcurrentJobs));
        services.AddSingleton(TimeProvider.System);
        return services;
    }
}

/// <summary>Версия службы для отчётов и состояния заданий.</summary>
public sealed record AppVersion(string Value);
