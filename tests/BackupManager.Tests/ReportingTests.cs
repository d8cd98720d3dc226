/*
 * Runs a real job through the service graph, then drives ReportUploadWorker, HubJobSyncWorker and
 * SelfCheckWorker by hand against temporary paths, a file secret store and a local hub from
 * HubStandIn.Build. Setup stores the hub's code as the dedicated-storage password secret and
 * builds a HubDirect target on the hub's port, which tests copy with `with` to aim elsewhere.
 * Delivered reports are expected in the target's reports folder with the outbox left empty. The
 * hub job test checks that managed jobs files are checked for signer, machine and serial, and that
 * a signed state is sent back.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Models;
using BackupManager.Core.Security;
using BackupManager.Core.Services;
using BackupManager.HubStandIn;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.DependencyInjection;
using BackupManager.Service;
using BackupManager.Service.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Tests;

public class ReportingTests : IAsyncLifetime
{
    /// <summary>
    /// Web naming with enums as strings, used to write and read the hub's jobs and state files.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private readonly TempPaths _paths = new();
    private readonly string _hubRoot = TestEnvironment.TempFolder();
    private ServiceProvider _services = null!;
    private WebApplication _hub = null!;
    private FileSecretStore _secrets = null!;
    private StorageTarget _hubTarget = null!;

    public async Task InitializeAsync()
    {
        TestEnvironment.ResetData();
        _paths.EnsureCreated();
        _services = await ServiceJobTests.ServicesAsync();
        _secrets = new FileSecretStore(Path.Combine(_paths.StateDirectory, "secrets.json"));
        // Port 0 leaves the port to the system, and the target below reads the actual one back
        // from the hub's URLs.
        _hub = HubStandIn.HubStandIn.Build(_hubRoot, 0, out var code);
        await _hub.StartAsync();
        await _secrets.SetAsync(ReportingSettings.DedicatedStoragePasswordSecretId, code, CancellationToken.None);
        _hubTarget = new StorageTarget
        {
            Kind = StorageKind.HubDirect, Host = "localhost", Port = new Uri(_hub.Urls.First()).Port, Username = "",
            PasswordSecretId = ReportingSettings.DedicatedStoragePasswordSecretId, RemoteRootPath = "/"
        };
    }

    public async Task DisposeAsync()
    {
        await _hub.StopAsync();
        await _services.DisposeAsync();
    }

    private async Task RunJobAsync(BackupJob job)
    {
        var history = _services.GetRequiredService<IHistoryStore>();
        // Counts history entries before starting, so the wait ends only when this run's entry is
        // added.
        var before = history.GetLatest().Count;
        Assert.True(_services.GetRequiredService<IBackupManagerService>().StartJob(job.Id, scheduled: true).Started);
        await TestEnvironment.WaitUntil(() => history.GetLatest().Count > before);
    }

    private ReportUploadWorker Reports() => new(_paths, new JsonSettingsRepository(Path.Combine(_paths.DataDirectory, "settings.json")),
        _services.GetRequiredService<IHistoryStore>(), _secrets, new AppVersion("1.0.0"), TimeProvider.System, NullLogger<ReportUploadWorker>.Instance);

    private string[] Outbox() => Directory.GetFiles(Path.Combine(_paths.StateDirectory, "outbox", "reports"));

    [Fact]
    public async Task A_finished_run_is_reported_to_a_folder_and_to_the_hub()
    {
        var job = ServiceJobTests.SavedJob(ServiceJobTests.SourceWithFiles());
        var share = TestEnvironment.TempFolder();
        await RunJobAsync(job);

        await Reports().RunPassAsync(ReportingSettings.Default with
        {
            DedicatedStorage = _hubTarget with { Kind = StorageKind.NetworkShare, Host = share, RemoteRootPath = "" }
        }, CancellationToken.None);

        var report = JsonSerializer.Deserialize<BackupReport>(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(share, "reports")))))!;
        Assert.Equal((ReportKind.BackupRun, job.Id, BackupStatus.Success), (report.Kind, report.JobId, report.Status));
        Assert.Empty(Outbox());

        await RunJobAsync(job);
        await Reports().RunPassAsync(ReportingSettings.Default with { DedicatedStorage = _hubTarget }, CancellationToken.None);
        Assert.EndsWith(BackupReport.FileExtension, Assert.Single(Directory.GetFiles(Path.Combine(_hubRoot, "reports"))));
        Assert.Empty(Outbox());
    }

    [Fact]
    public async Task An_undeliverable_report_stays_in_the_outbox_until_its_retention_ends()
    {
        await RunJobAsync(ServiceJobTests.SavedJob(ServiceJobTests.SourceWithFiles()));
        // With the default DedicatedStorage and fallback to the job's storage turned off, the
        // report is expected to stay undelivered.
        var nowhere = ReportingSettings.Default with { FallbackToJobStorage = false };

        await Reports().RunPassAsync(nowhere, CancellationToken.None);
        Assert.Single(Outbox());

        // Zero retention makes the waiting report expire on the next pass.
        await Reports().RunPassAsync(nowhere with { OutboxRetention = TimeSpan.Zero }, CancellationToken.None);
        Assert.Empty(Outbox());
    }

    [Fact]
    public async Task A_managed_jobs_file_signed_by_the_hub_is_applied_once_and_forged_or_foreign_or_old_ones_are_refused()
    {
        using var hubKey = RSA.Create(2048);
        using var hubCertificate = new CertificateRequest("CN=Hub jobs", hubKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Only the public part goes into the CurrentUser store, and the finally block removes it,
        // so the store is left as it was found.
        using var publicOnly = X509CertificateLoader.LoadCertificate(hubCertificate.RawData);
        store.Add(publicOnly);
        try
        {
            var settings = ReportingSettings.Default with
            {
                AllowHubJobManagement = true, DedicatedStorage = _hubTarget, HubJobsThumbprint = hubCertificate.Thumbprint
            };
            var worker = new HubJobSyncWorker(_paths, new JsonSettingsRepository(Path.Combine(_paths.DataDirectory, "settings.json")),
                _secrets, new AppVersion("1.0.0"), TimeProvider.System, NullLogger<HubJobSyncWorker>.Instance);
            // Starts from an empty local job list.
            JobStore.Save([]);
            await worker.SyncAsync(settings, CancellationToken.None);
            // The first sync, with no jobs file published yet, is expected to leave one request in
            // the hub's requests folder.
            Assert.Single(Directory.GetFiles(Path.Combine(_hubRoot, "requests")));

            using var machineKey = RSA.Create();
            // The worker keeps its machine key as a base64 PKCS#8 secret, and the public key
            // derived from it names the jobs file for this machine.
            machineKey.ImportPkcs8PrivateKey(Convert.FromBase64String((await _secrets.GetAsync(HubJobSyncWorker.MachineKeySecretId, CancellationToken.None))!), out _);
            var publicKey = Convert.ToBase64String(machineKey.ExportSubjectPublicKeyInfo());
            var jobsFile = Path.Combine(_hubRoot, "jobs", ClientIdentity.FileNameFor(Environment.MachineName, publicKey, ManagedJobsFile.FileExtension));
            Directory.CreateDirectory(Path.GetDirectoryName(jobsFile)!);
            // Writes a jobs file for the given serial and machine, signed by the given
            // certificate, holding one job named after the serial.
            void Publish(long serial, string machine, X509Certificate2 signer) => File.WriteAllText(jobsFile, JsonSerializer.Serialize(
                ManagedJobsSignature.SignJobs(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new ManagedJobsPayload
                {
                    MachineName = machine, MachineKeyTag = ClientIdentity.KeyTag(publicKey), Serial = serial, IssuedAtUtc = DateTimeOffset.UtcNow,
                    Jobs = [new BackupJob { Name = $"Central {serial}", Source = "/srv/a", Destination = "/srv/b" }]
                }, Web)), signer), Web));
            // Syncs again and reads the single state file the worker wrote, checking that the
            // machine key signed it.
            async Task<MachineJobsState> ReportedState()
            {
                await worker.SyncAsync(settings, CancellationToken.None);
                var state = JsonSerializer.Deserialize<MachineJobsStateFile>(File.ReadAllText(Directory.GetFiles(Path.Combine(_hubRoot, "jobs-state")).Single()), Web)!;
                Assert.True(ManagedJobsSignature.VerifyState(state, publicKey));
                return JsonSerializer.Deserialize<MachineJobsState>(state.Payload, Web)!;
            }

            Publish(5, Environment.MachineName, hubCertificate);
            await worker.SyncAsync(settings, CancellationToken.None);
            // Serial 5 from the trusted certificate for this machine is applied.
            var applied = Assert.Single(JobStore.Load());
            Assert.Equal("Central 5", applied.Name);
            applied.Name = "Local edit";
            applied.ScheduleEnabled = true;
            applied.ScheduleDays = [DayOfWeek.Friday, DayOfWeek.Monday];
            applied.ScheduleTime = new TimeSpan(7, 30, 0);
            JobStore.Save([applied]);
            // Local edits made after applying are kept and reported, with the Friday and Monday
            // schedule listed Monday first.
            var reported = await ReportedState();
            Assert.Equal("applied", reported.Status);
            Assert.Equal("Mon, Fri 07:30", Assert.Single(reported.Jobs).Schedule);
            Assert.Equal("Local edit", Assert.Single(JobStore.Load()).Name);

            using var forgerKey = RSA.Create(2048);
            using var forger = new CertificateRequest("CN=Hub jobs", forgerKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // A forged signer with a higher serial, a file for another machine and serial 4, which
            // is below the applied 5, must each be rejected without touching the local job.
            foreach (var (serial, machine, signer) in new[] { (6L, Environment.MachineName, forger), (7L, "OTHER-PC", hubCertificate), (4L, Environment.MachineName, hubCertificate) })
            {
                Publish(serial, machine, signer);
                await worker.SyncAsync(settings, CancellationToken.None);
                Assert.Equal("rejected", (await ReportedState()).Status);
                Assert.Equal("Local edit", Assert.Single(JobStore.Load()).Name);
            }
        }
        finally
        {
            store.Remove(publicOnly);
        }
    }

    [Fact]
    public void The_self_check_removes_old_log_files_and_keeps_recent_ones()
    {
        Directory.CreateDirectory(_paths.LogsDirectory);
        string Log(string name, int ageDays, int kilobytes)
        {
            var path = Path.Combine(_paths.LogsDirectory, name);
            File.WriteAllBytes(path, new byte[kilobytes * 1024]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
            return path;
        }
        // Sizes and ages are set against the 30-day and 1 MB limits below: 600 + 600 + 10 KB is
        // still over 1024 KB once the 40-day file is gone.
        var today = Log("копии-today.log", 0, 600);
        var yesterday = Log("копии-yesterday.log", 1, 600);
        var older = Log("копии-older.log", 2, 10);
        var expired = Log("копии-expired.log", 40, 1);
        var worker = new SelfCheckWorker(_paths, new JsonSettingsRepository(Path.Combine(_paths.DataDirectory, "settings.json")),
            TimeProvider.System, NullLogger<SelfCheckWorker>.Instance);

        var (usage, cleanup) = worker.Check(LoggingSettings.Default with { RetainedDays = 30, MaxTotalSizeMegabytes = 1 });

        Assert.True(File.Exists(today));
        Assert.False(File.Exists(yesterday));
        Assert.True(File.Exists(older));
        Assert.False(File.Exists(expired));
        // The 40-day file goes by age and yesterday's 600 KB file by size, leaving 610 KB in two
        // files.
        Assert.Equal((2, 2), (cleanup.RemovedFileCount, usage.FileCount));
    }
}
