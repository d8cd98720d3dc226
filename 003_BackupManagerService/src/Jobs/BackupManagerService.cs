using System.Collections.Concurrent;
using BackupManager.Application.Jobs;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Ipc;
using BackupManager.Core.Model;
using BackupManager.Core.Models;
using BackupManager.Core.Services;
using Microsoft.Extensions.Logging;

namespace BackupManager.Service;

/// <summary>Задания резервного копирования, как их видит и запускает служба.</summary>
public interface IBackupManagerService
{
    /// <summary>Задания из jobs.json с их последним итогом.</summary>
    IReadOnlyList<JobSummary> ListJobs();

    /// <summary>Запускает задание в фоне; отказ — с причиной.</summary>
    RunStartedResult StartJob(Guid jobId, bool scheduled);
}

/// <summary>
/// Запускает задание через <see cref="BackupRunner"/> с теми же строками журнала backup.log, что пишет
/// приложение (плановый запуск помечен « (planifiée)»), сохраняет LastRun в jobs.json, перечитывая
/// файл, чтобы не потерять чужие изменения, и записывает запуск с его статусом в историю (Status
/// задания в jobs.json не сериализуется).
/// </summary>
public sealed class BackupManagerService : IBackupManagerService, IDisposable
{
    private readonly JobLockManager _locks;
    private readonly RunningOperations _operations;
    private readonly IHistoryStore _history;
    private readonly ILogger<BackupManagerService> _logger;
    private readonly CancellationTokenSource _stopping = new();
    private readonly ConcurrentDictionary<Guid, Task> _runs = new();
    private static readonly Lock JobsFile = new();

    public BackupManagerService(JobLockManager locks, RunningOperations operations, IHistoryStore history,
        ILogger<BackupManagerService> logger)
    {
        // Вывод robocopy читается в кодировке 850, как в приложении.
        Encodings.EnsureRegistered();
        _locks = locks;
        _operations = operations;
        _history = history;
        _logger = logger;
    }

    public IReadOnlyList<JobSummary> ListJobs()
    {
        var latest = _history.GetLatest(-1);
        return JobStore.Load().Select(job =>
        {
            var last = latest.FirstOrDefault(h => h.JobId == job.Id);
            var status = last is null ? (BackupStatus?)null : ToBackupStatus(last.Status);
            return new JobSummary
            {
                JobId = job.Id,
                Name = job.Name,
                Enabled = job.ScheduleEnabled,
                LastAttemptUtc = job.LastRun?.ToUniversalTime(),
                LastSuccessUtc = latest.FirstOrDefault(h => h.JobId == job.Id && h.Status == JobStatus.Success)?.EndTime.ToUniversalTime(),
                LastStatus = status,
                Health = status switch
                {
                    BackupStatus.Success => JobHealthState.Healthy,
                    BackupStatus.Failed => JobHealthState.Failed,
                    null => JobHealthState.Unknown,
                    _ => JobHealthState.Warning
                },
                HealthReason = last?.Message,
                IsRunning = _operations.IsRunning(job.Id),
                Storages = [job.Destination]
            };
        }).ToList();
    }

    public RunStartedResult StartJob(Guid jobId, bool scheduled)
    {
        var job = JobStore.Load().FirstOrDefault(j => j.Id == jobId);
        if (job is null)
            return new RunStartedResult(false, Guid.Empty, "Задание не найдено в jobs.json");
        var lease = _locks.TryAcquire(jobId, out var refusal);
        if (lease is null)
            return new RunStartedResult(false, Guid.Empty, refusal);

        var operationId = _operations.Start(job);
        _runs[operationId] = Task.Run(async () =>
        {
            try { await RunAsync(job, scheduled, operationId); }
            finally
            {
                _operations.Finish(operationId);
                lease.Dispose();
                _runs.TryRemove(operationId, out _);
            }
        });
        return new RunStartedResult(true, operationId);
    }

    private async Task RunAsync(BackupJob job, bool scheduled, Guid operationId)
    {
        _logger.LogInformation("Запуск задания «{Job}»{Kind}", job.Name, scheduled ? " по расписанию" : "");
        BackupLog.Append($"=== {job.Name}{(scheduled ? " (planifiée)" : "")} : {job.Source} -> {job.Destination} ({(job.Mirror ? "miroir" : "additif")}) ===");
        var started = DateTime.Now;
        DateTime? lastRun = null;
        int exitCode = -1;
        string status;
        string? message = null;
        try
        {
            var result = await BackupRunner.RunAsync(job, line =>
            {
                BackupLog.Append(line);
                _operations.Progress(operationId, line);
            }, _stopping.Token);
            exitCode = result.ExitCode;
            lastRun = DateTime.Now;
            status = result.Success ? JobStatus.Success : JobStatus.Error(result.ExitCode);
            BackupLog.Append($"--- Terminé : {job.Name} (code robocopy {result.ExitCode}) ---{Environment.NewLine}");
        }
        catch (OperationCanceledException)
        {
            status = JobStatus.Cancelled;
            BackupLog.Append($"--- Annulé : {job.Name} ---{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            status = JobStatus.Error(-1);
            message = ex.Message;
            BackupLog.Append($"--- Échec : {job.Name} : {ex.Message} ---{Environment.NewLine}");
        }

        if (lastRun is not null)
            SaveLastRun(job.Id, lastRun.Value);
        _history.Add(new BackupHistory
        {
            JobId = job.Id, JobName = job.Name, StartTime = started, EndTime = DateTime.Now,
            Scheduled = scheduled, Status = status, ExitCode = exitCode, Message = message
        });
        _logger.LogInformation("Задание «{Job}» завершено: {Status}", job.Name, status);
    }

    /// <summary>Перечитывает jobs.json и меняет только это задание: правки приложения за время копии не теряются.</summary>
    private static void SaveLastRun(Guid jobId, DateTime lastRun)
    {
        lock (JobsFile)
        {
            var jobs = JobStore.Load();
            var saved = jobs.FirstOrDefault(j => j.Id == jobId);
            if (saved is null)
                return;
            saved.LastRun = lastRun;
            JobStore.Save(jobs);
        }
    }

    internal static BackupStatus ToBackupStatus(string status) =>
        status == JobStatus.Success ? BackupStatus.Success
        : status == JobStatus.Cancelled ? BackupStatus.Cancelled
        : BackupStatus.Failed;

    /// <summary>Остановка службы: идущие копии прерываются и успевают записать «Annulé».</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        Task.WaitAll(_runs.Values.ToArray(), TimeSpan.FromSeconds(15));
    }
}
