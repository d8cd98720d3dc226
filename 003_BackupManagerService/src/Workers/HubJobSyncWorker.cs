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
using BackupManager.Core.Utils;
using BackupManager.Infrastructure.Configuration;
using BackupManager.Infrastructure.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service.Workers;

/// <summary>
/// Задания под управлением Центра (только при <c>AllowHubJobManagement</c>). Каждые
/// <c>UploadInterval</c>: публикует состояние заданий машины (<see cref="MachineJobsState"/>), подписанное
/// паспортным ключом машины (создаётся один раз и хранится в секретах; запрос удостоверения с ним
/// пишется в Центр один раз), затем читает файл заданий Центра для этой машины, сверяет подпись
/// сертификатом <c>HubJobsThumbprint</c>, отвергает чужую машину и серийный номер не выше
/// применённого и применяет задания к jobs.json. Итог уходит в следующем состоянии.
/// </summary>
public sealed class HubJobSyncWorker(IAppPaths paths, ISettingsRepository settingsRepository, ISecretStore secrets,
    AppVersion version, TimeProvider time, ILogger<HubJobSyncWorker> logger) : BackgroundService
{
    public const string MachineKeySecretId = "hub.machine.key";
    private const string JobsFolder = "jobs";
    private const string StateFolder = "jobs-state";
    private const string RequestFolder = "requests";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private string SyncFile => Path.Combine(paths.StateDirectory, "hub-jobs.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var settings = (await settingsRepository.GetAsync(stoppingToken)).Reporting;
            try { await SyncAsync(settings, stoppingToken); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or CryptographicException)
            {
                logger.LogWarning("Синхронизация заданий с Центром не удалась: {Error}", ex.Message);
            }
            await Task.Delay(settings.UploadInterval, time, stoppingToken);
        }
    }

    public async Task SyncAsync(ReportingSettings settings, CancellationToken ct)
    {
        using var hub = await HubDirectClient.ConnectAsync(settings.DedicatedStorage, secrets, ct)
            ?? throw new InvalidOperationException("Центр не задан: отдельное хранилище отчётов не вида HubDirect.");
        using var key = await MachineKeyAsync(ct);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var keyTag = ClientIdentity.KeyTag(publicKey);
        var sync = File.Exists(SyncFile) ? JsonSerializer.Deserialize<SyncRecord>(File.ReadAllText(SyncFile), Json)! : new SyncRecord();

        if (!sync.IdentityRequested)
        {
            var request = ClientIdentitySignature.SignRequest(new ClientIdentityRequest
            {
                MachineName = Environment.MachineName, PublicKey = publicKey, CreatedAtUtc = time.GetUtcNow(), AppVersion = version.Value
            }, key);
            await hub.PutAsync(RequestFolder, request.BuildFileName(), JsonSerializer.SerializeToUtf8Bytes(request, Json), ct);
            sync = sync with { IdentityRequested = true };
        }

        var state = new MachineJobsState
        {
            MachineName = Environment.MachineName,
            MachineKeyTag = keyTag,
            AppVersion = version.Value,
            ReportedAtUtc = time.GetUtcNow(),
            ManagementAllowed = settings.AllowHubJobManagement,
            AppliedSerial = sync.AppliedSerial,
            AppliedAtUtc = sync.AppliedAtUtc,
            Status = sync.Status,
            Message = sync.Message,
            FailedSerial = sync.FailedSerial,
            Jobs = JobStore.Load().Select(j => new MachineJobInfo
            {
                Id = j.Id, Name = j.Name, Enabled = j.ScheduleEnabled, ManagedByHub = sync.ManagedJobs.Contains(j.Id),
                Sources = j.Source, Storage = j.Destination, Schedule = j.ScheduleEnabled && j.ScheduleDays.Count > 0
                    ? $"{string.Join(", ", j.ScheduleDays.OrderBy(d => (int)d).Select(d => Localization.DayShort((int)d)))} {j.ScheduleTime:hh\\:mm}"
                    : string.Empty
            }).ToList()
        };
        var stateFile = ManagedJobsSignature.SignState(JsonSerializer.Serialize(state, Json), key);
        await hub.PutAsync(StateFolder, ClientIdentity.FileNameFor(Environment.MachineName, publicKey, MachineJobsStateFile.FileExtension),
            JsonSerializer.SerializeToUtf8Bytes(stateFile, Json), ct);

        var jobsBytes = await hub.GetAsync(JobsFolder, ClientIdentity.FileNameFor(Environment.MachineName, publicKey, ManagedJobsFile.FileExtension), ct);
        if (jobsBytes is not null)
            sync = Apply(JsonSerializer.Deserialize<ManagedJobsFile>(jobsBytes, Json)!, settings.HubJobsThumbprint, keyTag, sync);
        File.WriteAllText(SyncFile, JsonSerializer.Serialize(sync, Json));
    }

    private SyncRecord Apply(ManagedJobsFile file, string? thumbprint, string keyTag, SyncRecord sync)
    {
        ManagedJobsPayload? payload = null;
        string? refusal;
        using (var authority = FindCertificate(thumbprint))
        {
            refusal = authority is null ? $"сертификат Центра {thumbprint} не найден"
                : !ManagedJobsSignature.VerifyJobs(file, authority) ? "подпись файла заданий не сходится с сертификатом Центра"
                : null;
        }
        if (refusal is null)
        {
            payload = JsonSerializer.Deserialize<ManagedJobsPayload>(Convert.FromBase64String(file.Payload), Json)!;
            refusal = !string.Equals(payload.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) || payload.MachineKeyTag != keyTag
                    ? $"файл заданий для другой машины ({payload.MachineName})"
                : payload.Serial <= sync.AppliedSerial ? $"серийный номер {payload.Serial} не выше применённого {sync.AppliedSerial}"
                : null;
        }
        if (refusal is not null || payload is null)
        {
            // Центр держит применённый файл на месте: его повторное чтение — не отказ.
            if (payload is not null && payload.Serial == sync.AppliedSerial)
                return sync;
            logger.LogWarning("Файл заданий Центра отвергнут: {Reason}", refusal);
            return sync with { Status = "rejected", Message = refusal, FailedSerial = payload?.Serial };
        }

        var jobs = JobStore.Load();
        foreach (var managed in payload.Jobs)
        {
            var index = jobs.FindIndex(j => j.Id == managed.Id);
            if (index >= 0)
            {
                managed.LastRun = jobs[index].LastRun;
                jobs[index] = managed;
            }
            else
            {
                jobs.Add(managed);
            }
        }
        JobStore.Save(jobs);
        logger.LogInformation("Применены задания Центра: серийный номер {Serial}, заданий {Count}", payload.Serial, payload.Jobs.Count);
        return sync with
        {
            AppliedSerial = payload.Serial, AppliedAtUtc = time.GetUtcNow(), Status = "applied", Message = null, FailedSerial = null,
            ManagedJobs = payload.Jobs.Select(j => j.Id).ToList()
        };
    }

    /// <summary>Паспортный ключ машины: создаётся один раз и хранится в секретах.</summary>
    private async Task<RSA> MachineKeyAsync(CancellationToken ct)
    {
        var key = RSA.Create(2048);
        var stored = await secrets.GetAsync(MachineKeySecretId, ct);
        if (stored is not null)
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored), out _);
        else
            await secrets.SetAsync(MachineKeySecretId, Convert.ToBase64String(key.ExportPkcs8PrivateKey()), ct);
        return key;
    }

    private static X509Certificate2? FindCertificate(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return null;
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
                if (found.Count > 0)
                    return found[0];
            }
            catch (CryptographicException)
            {
                // хранилища LocalMachine\My нет вне Windows
            }
        }
        return null;
    }

    private sealed record SyncRecord
    {
        public bool IdentityRequested { get; init; }
        public long AppliedSerial { get; init; }
        public DateTimeOffset? AppliedAtUtc { get; init; }
        public string Status { get; init; } = "idle";
        public string? Message { get; init; }
        public long? FailedSerial { get; init; }
        public List<Guid> ManagedJobs { get; init; } = [];
    }
}
