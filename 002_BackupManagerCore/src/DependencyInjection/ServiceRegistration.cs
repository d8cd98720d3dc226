/*
 * Builds the agent's whole service graph in one extension method that startup calls once. Logging
 * is started first so that failures later in registration can be recorded. The settings are loaded
 * right away, before the container exists, so the logger can be configured from them. Almost every
 * service is a singleton that shares the one `AppDatabase` created here. Only the SQL helper,
 * script runner, database backup and restore services are transient. The order of the `Add*` calls
 * only matters for steps that run immediately: the rest are resolved later by constructor
 * injection.
 */
using System.Net.Http;
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.Engine;
using BackupManager.Core.History;
using BackupManager.Core.Interfaces;
using BackupManager.Core.Licensing;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.Core.Retention;
using BackupManager.Core.Sql;
using BackupManager.Core.State;
using BackupManager.Core.Storage;
using BackupManager.Core.Users;
using BackupManager.Core.Utils;
using BackupManager.Core.VmBackup;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Core.DependencyInjection;

/* ----------------------------------------------------------
   CLASS  : ServiceRegistration
   PURPOSE : Registers all core services in a DI container
---------------------------------------------------------- */
public static class ServiceRegistration
{
    /* ----------------------------------------------------------
 FUNCTION: InitializeLogging
 WHAT IT DOES:
   - Starts the application log and attaches the global exception handlers.
 WHY NEEDED:
   - Problems during the rest of the registration can then be logged.
 METHOD CALLED BY : AddBackupManager
---------------------------------------------------------- */
    private static void InitializeLogging(DesktopLogSource source)
    {
        // If logging setup throws, the empty catch lets registration carry on without a log rather
        // than stopping startup.
        try
        {
            // The hardware-ID and license-key entries are delegates, not values. `() =>
            // AppLog.LicenseKey` reads the key each time it is called, so a key set after this
            // point is still picked up.
            AppLog.Init(new AppLogOptions
            {
                Source = source,
                AppVersion = AppVersionInfo.DisplayVersion,
                OwnerPublicKeyPem = "        -----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwvzyUeMDINO0L8+naU4J\nNic45o8lfTqu/LAGTo8fHVmXcSAjaV2te9ZxWpEy50kAHCZq+dUYNXwhvXqjc7D8\nMkAVabk4SOl8JAubatZmQs6l4PXF2Oxd+wlI8Hl3Z15U23AB4Sxy1dUMJaxAG4SJ\nqz5Oad9yrTU4MyyRMMcHRqKo5YNp37e2nk1UPftCp/8SwORpK/fMCZyOYoUjFelZ\nubBAK5LyX0niSMlkXT1h7lx++eBdD9lYZZBd0Kp/742hzWs8GVLcw5RwaYJdPVIH\nIgS/eeC+JsM1vtRgCwWknSBPhEwXyXEI1j2migL+fr6PH8BLF4G2ip4HK4BLr6CN\nESv10V9yjcSm9fMf/gIlYF4hHROTt+G4BKQXrSdjHSwPTQ9irOkmyxPOOiT6vvgn\nlRP+lspblud0ClAXj9rolX9HF5wst/KNJWH5o7kMj5+mJfsCu3WxcN9kxyjnB1g6\nciS5yfesxs2e9gusrDLOGUEa9HshLSU0wM8cchS7pln5AgMBAAE=\n-----END PUBLIC KEY-----",
                ServerBaseUrl = ServerEndpoints.StoreBaseUrl,
                HardwareIdProvider = HardwareIdProvider.GetHardwareId,
                LicenseKeyProvider = () => AppLog.LicenseKey,
            });
            // The global handlers are attached only after `Init` has succeeded, so they always
            // have a configured log to write to.
            AppLog.AttachGlobalHandlers();
        }
        catch
        {
        }
    }

    /* ----------------------------------------------------------
     FUNCTION: AddBackupManager
     WHAT IT DOES:
       - Acts as the single entry point: wires up every storage/config/state/
         notification/backup-manager service into the consumer's container.
     METHOD CALLED BY : app startup
     ---------------------------------------------------------- */
    public static IServiceCollection AddBackupManager(this IServiceCollection services, DesktopLogSource logSource = DesktopLogSource.Desktop)
    {
        // This must stay the first step. Everything below, including the permission fix-up and the
        // settings load, may log.
        InitializeLogging(logSource);

        /* Give the shared licensing library a way to look up this app's own locale catalogue (Loc),
           so licensing messages come out in the selected language. */
        BackupManager.Licensing.LicenseLocalization.Resolver = key => Localization.Loc.Has(key) ? Localization.Loc.T(key) : null;

        /* Ensure full access on the shared data directory once up front, before the database is opened. */
        FilePermissionHelper.EnsureFullAccessOnce(AppPaths.Root);

        // The database is created here and registered as an instance, not a type. That way the
        // settings store built below and every service the container later resolves use the same
        // object.
        var database = new AppDatabase();
        services.AddSingleton(database);
        services.AddSingleton<AppStateStore>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<UserStore>();
        services.AddSingleton<ActivityLogStore>();
        services.AddSingleton<UserService>();
        services.AddSingleton<CurrentUserContext>();

        // The settings store is built by hand rather than resolved, because the container does not
        // exist yet. `AppLogger` must be configured from the loaded settings before any service
        // starts logging. This same store and settings object are then registered, so nothing
        // loads the settings a second time.
        var settingsStore = new SettingsStore(database);
        var settings = settingsStore.Load();
        AppLogger.Configure(settings.EnableLogging, settings.LogLevel);

        services.AddSingleton(settings);
        services.AddSingleton(settingsStore);
        services.AddSingleton<JobStore>();
        // `IJobStore` is forwarded to the concrete `JobStore` registration. Both resolve to one
        // instance, so the store's lock is shared and its constructor-time migration runs only
        // once.
        services.AddSingleton<IJobStore>(provider => provider.GetRequiredService<JobStore>());
        // These factories run on first request. They hand out the `Notifications` and `Ftp`
        // sub-objects of the single registered `AppSettings`, not separate copies loaded
        // elsewhere.
        services.AddSingleton(provider => provider.GetRequiredService<AppSettings>().Notifications);
        services.AddSingleton(provider => provider.GetRequiredService<AppSettings>().Ftp);
        services.AddSingleton<HistoryStore>();

        services.AddSingleton<UpdateNoticeStore>();
        services.AddSingleton<UpdateGate>();
        services.AddSingleton<AppState>();
        /* Panel client: HTTP/1.1 only, with DNS fallback and pooled connections rotated every 10 minutes. */
        services.AddSingleton(new PanelApiClient(new HttpClient(new LoggingHttpHandler(new DnsFallbackHandler(new SocketsHttpHandler
        {
            UseProxy = true,
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            },
        })))
        {
            // Requests pass through `LoggingHttpHandler`, then `DnsFallbackHandler`, then the
            // sockets handler. With `RequestVersionExact`, a request is never upgraded or
            // downgraded from HTTP/1.1. Connects give up after 8 seconds, only TLS 1.2 or 1.3 is
            // negotiated, and a system proxy is used with the process's default credentials.
            DefaultRequestVersion = System.Net.HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
        }));
        // Transient registrations give a new instance on every resolution, unlike the singletons
        // around them.
        services.AddTransient<SqlServerHelper>();
        services.AddTransient<ScriptRunner>();
        services.AddTransient<DatabaseBackupService>();
        services.AddTransient<SqlRestoreService>();
        // The container resolves each singleton's constructor dependencies on first use. So the
        // retention trio, for example, may be registered in any order relative to each other.
        services.AddSingleton<ZipService>();
        services.AddSingleton<StorageInfoService>();
        services.AddSingleton<RetentionScanner>();
        services.AddSingleton<RetentionPolicy>();
        services.AddSingleton<RetentionService>();
        services.AddSingleton<NotificationConfigService>();
        services.AddSingleton<NotificationRelay>();
        services.AddSingleton<WebhookNotifier>();
        services.AddSingleton<NotificationManager>();
        services.AddSingleton<NotificationLogStore>();
        services.AddSingleton<RemoteCommandLogStore>();
        services.AddSingleton<RemoteCommandDispatcher>();
        services.AddSingleton<RunStatusStore>();
        services.AddSingleton<RunTracker>();
        // The backup engine, job runner, scheduler and host are singletons. The process therefore
        // has one scheduler and one run tracker, which all job runs share.
        services.AddSingleton<BackupEngine>();
        services.AddSingleton<JobRunner>();
        services.AddSingleton<Scheduler>();
        services.AddSingleton<JobHost>();
        // The VM backup stores, inventory refresher, backup service and scheduler are singletons,
        // created lazily the first time something asks for them.
        services.AddSingleton<VmHostStore>();
        services.AddSingleton<VmJobStore>();
        services.AddSingleton<VmOperationStore>();
        services.AddSingleton<VmInventoryStore>();
        services.AddSingleton<VmInventoryRefresher>();
        services.AddSingleton<VmBackupService>();
        services.AddSingleton<VmBackupScheduler>();

        // The same collection is returned so the call can be chained with further registrations.
        return services;
    }
}
