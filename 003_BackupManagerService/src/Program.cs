/*
 * Starts the backup service process: it creates the application directories, sets up a
 * process-wide Serilog logger whose minimum level is governed by a shared switch, then builds a
 * generic host holding the backup services, the update machinery and the background workers.
 * Before the host runs, it records the startup with the update service, clears a persisted
 * scheduler pause, initializes history storage, applies the admin handover and loads the saved log
 * level. Exit code is 0 after a normal shutdown and 1 if any step throws, and the logger is
 * flushed in both cases.
 */
using BackupManager.Application.Jobs;
using BackupManager.Application.Updates;
using BackupManager.Core;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Updates;
using BackupManager.Core.Utils;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.DependencyInjection;
using BackupManager.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BackupManager.Service;

public class Program
{
    private static async Task<int> Main(string[] args)
    {
        var paths = new AppPaths();
        paths.EnsureCreated();

        // The same switch instance is registered in the container and later handed to
        // LogLevelSetting.Apply, so changing its level at runtime retunes this logger without
        // rebuilding it; until then Information applies.
        var logLevel = new LoggingLevelSwitch(LogEventLevel.Information);
        // Built before the host so failures during host construction still reach the log file;
        // files roll daily or at 32 * 1024 * 1024 = 33,554,432 bytes, keeping 30, while the
        // console never shows below Information even if the switch is lowered.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(logLevel)
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(paths.LogsDirectory, "копии-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 32 * 1024 * 1024,
                rollOnFileSizeLimit: true)
            .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            // Removing the default providers routes all Microsoft.Extensions.Logging output
            // through Serilog only, avoiding duplicate console lines.
            builder.Logging.ClearProviders();
            builder.Logging.AddSerilog();

            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "BackupManager";
            });

            builder.Services.AddBackupManager(paths.DataDirectory, typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
            builder.Services.AddSingleton(logLevel);
            builder.Services.AddSingleton<RunningOperations>();
            builder.Services.AddSingleton<IpcConnections>();

            builder.Services.AddSingleton<IUpdateSource>(_ => new HttpUpdateSource());
            builder.Services.AddSingleton<IInstallerLauncher>(_ => new ProcessInstallerLauncher());
            builder.Services.AddSingleton(UpdateTrust.DralaRex);
            // Built with a factory because it needs options and freshly created helpers; the final
            // delegate reads the IPC connection count at each call rather than once at
            // construction.
            builder.Services.AddSingleton(sp => new UpdateService(
                new UpdateOptions
                {
                    Product = SiteProduct.Backupper,
                    ProductName = "DralaRex Backupper",
                    CurrentVersion = typeof(Program).Assembly.GetName().Version ?? new Version(1, 0, 0),
                    StateFile = Path.Combine(paths.StateDirectory, "update.json"),
                    DownloadDirectory = Path.Combine(paths.DataDirectory, "updates")
                },
                sp.GetRequiredService<IUpdateSource>(),
                sp.GetRequiredService<IInstallerLauncher>(),
                new BackupIdleGate(
                    sp.GetRequiredService<JobLockManager>(),
                    sp.GetRequiredService<RunningOperations>(),
                    sp.GetRequiredService<TimeProvider>()),
                new UpdateFolderGuard(),
                sp.GetRequiredService<UpdateTrust>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<UpdateService>>(),
                () => sp.GetRequiredService<IpcConnections>().Count));

            builder.Services.AddSingleton<IBackupManagerService, BackupManagerService>();

            builder.Services.AddHostedService<Workers.SchedulerWorker>();
            builder.Services.AddHostedService<Workers.IpcServerWorker>();
            builder.Services.AddHostedService<Workers.ReportUploadWorker>();
            // The hub sync worker is registered only if the flag is set when the process starts.
            if (HubJobsFeature.Enabled)
                builder.Services.AddHostedService<Workers.HubJobSyncWorker>();
            builder.Services.AddHostedService<Workers.UpdateCheckWorker>();
            builder.Services.AddHostedService<Workers.SelfCheckWorker>();

            // The steps below run before RunAsync starts the hosted workers, so the settings they
            // save are what the workers first see.
            var host = builder.Build();

            var updateService = host.Services.GetRequiredService<UpdateService>();
            // Returns whether this start follows an update; only then, and only on Windows, is the
            // UI relaunched.
            var bootedAfterUpdate = updateService.RecordStartup();
            if (bootedAfterUpdate && OperatingSystem.IsWindows())
            {
                var uiLogger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BackupManager.Service.Update");
                var uiPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "ui", "DralarexBackupper.exe"));
                // Not awaited, so startup continues while the task waits 30 seconds before
                // launching the UI in active user sessions.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    if (OperatingSystem.IsWindows())
                        UserSessionLauncher.LaunchInActiveSessions(uiPath, uiLogger);
                });
            }

            var settingsRepository = host.Services.GetRequiredService<ISettingsRepository>();
            var settings = await settingsRepository.GetAsync(CancellationToken.None);
            // A saved pause is cleared and written back before the workers start, so scheduled
            // backups resume on this run.
            if (settings.Scheduler.Paused)
            {
                await settingsRepository.SaveAsync(settings with
                {
                    Scheduler = settings.Scheduler with { Paused = false }
                }, CancellationToken.None);
                host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BackupManager.Service")
                    .LogWarning("Планировщик был приостановлен в прежней версии — пауза снята, копии по расписанию идут");
            }

            await host.Services.GetRequiredService<IHistoryStore>().InitializeAsync(CancellationToken.None);

            await InitialAdminHandover.ApplyAsync(host.Services.GetRequiredService<IAppPaths>(),
                settingsRepository,
                host.Services.GetRequiredService<ISecretStore>(),
                "admin.recovery.pending",
                host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BackupManager.Service"),
                CancellationToken.None);

            // Settings are read again so the level reflects whatever the steps above saved, not
            // the earlier snapshot.
            var logSettings = (await settingsRepository.GetAsync(CancellationToken.None)).Logging;
            LogLevelSetting.Apply(logLevel, logSettings.MinimumLevel, host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BackupManager.Service"));

            Log.Information("Служба резервного копирования: каталог данных {DataDirectory}, режим службы Windows: {IsService}",
                paths.DataDirectory, WindowsServiceHelpers.IsWindowsService());

            // Completes only when the host shuts down, e.g. on service stop.
            await host.RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from building, the startup steps or the running host ends here and
            // yields exit code 1.
            Log.Fatal(ex, "Служба резервного копирования завершилась с критической ошибкой");
            return 1;
        }
        finally
        {
            // In finally so buffered events reach the file on both success and failure.
            await Log.CloseAndFlushAsync();
        }
    }
}
