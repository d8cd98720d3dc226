/*
 * Holds the job list and the one robocopy run in progress, shared by the window and its pages.
 * Jobs come from JobStore when constructed and are saved back after every add, replace or delete
 * and after each batch. RunJobsAsync runs jobs in order and exposes the active run in CurrentRun,
 * which PauseJob, ResumeJob and StopJob act on. Each change raises Changed, and the dashboard
 * totals are computed from Jobs whenever they are read.
 */
using System.Collections.ObjectModel;
using BackupManager.Core.Models;
using BackupManager.Core.Services;

namespace BackupManager;

/// <summary>
/// État partagé de l'application : la liste des tâches (chargée au démarrage,
/// persistée à chaque modification) et l'exécution robocopy en
/// cours (qui survit à la navigation entre pages).
/// </summary>
public class AppState
{
    /// <summary>
    /// Observable, so bound views see additions, replacements and removals; the mutators below also
    /// persist and raise Changed.
    /// </summary>
    public ObservableCollection<BackupJob> Jobs { get; } = new();

    public event EventHandler? Changed;

    public bool IsRunning { get; private set; }
    public RunningBackup? CurrentRun { get; private set; }

    public AppState()
    {
        foreach (var job in JobStore.Load()) Jobs.Add(job);
    }

    public void SaveJobs() => JobStore.Save(Jobs);

    public void AddJob(BackupJob job)
    {
        Jobs.Add(job);
        SaveJobs();
        RaiseChanged();
    }

    public void ReplaceJob(BackupJob existing, BackupJob updated)
    {
        var index = Jobs.IndexOf(existing);
        // If existing is no longer in the list, the update is dropped, but the list is still saved
        // and Changed is still raised.
        if (index >= 0) Jobs[index] = updated;
        SaveJobs();
        RaiseChanged();
    }

    public void DeleteJob(BackupJob job)
    {
        Jobs.Remove(job);
        SaveJobs();
        RaiseChanged();
    }

    /// <summary>
    /// Lance robocopy pour chaque tâche, l'une après l'autre, en diffusant la
    /// sortie dans BackupLog. L'exécution survit à la page Sauvegardes —
    /// la relation avec les pages passe par Jobs/CurrentRun.
    /// </summary>
    public async Task RunJobsAsync(BackupJob[] jobs, CancellationToken ct, Action<BackupJob>? onJobStarting = null)
    {
        IsRunning = true;
        RaiseChanged();
        foreach (var job in jobs)
        {
            // Cancellation is checked only between jobs, so jobs after a stop are skipped and keep
            // their previous status.
            if (ct.IsCancellationRequested) break;
            job.Status = "Running";
            onJobStarting?.Invoke(job);
            BackupLog.Append($"=== {job.Name} : {job.Source} -> {job.Destination} ({(job.Mirror ? "miroir" : "additif")}) ===");

            var run = BackupRunner.Start(job, BackupLog.Append);
            CurrentRun = run;
            RaiseChanged();
            // Cancelling the token stops the active run; the registration is disposed in finally
            // so a later cancel cannot reach a finished run.
            var registration = ct.Register(run.Stop);
            try
            {
                var result = await run.Completion;
                // A stopped run is marked Cancelled whatever its exit code, and LastRun is left
                // unchanged.
                if (run.WasStopped)
                {
                    job.Status = "Cancelled";
                    BackupLog.Append($"--- Annulé : {job.Name} ---{Environment.NewLine}");
                }
                else
                {
                    job.LastRun = DateTime.Now;
                    job.Status = result.Success ? "Success" : JobStatus.Error(result.ExitCode);
                    BackupLog.Append($"--- Terminé : {job.Name} (code robocopy {result.ExitCode}) ---{Environment.NewLine}");
                }
            }
            catch (Exception ex)
            {
                job.Status = JobStatus.Error(-1);
                BackupLog.Append($"--- Échec : {job.Name} : {ex.Message} ---{Environment.NewLine}");
            }
            finally
            {
                // Clearing CurrentRun makes PauseJob, ResumeJob and StopJob no-ops between jobs.
                CurrentRun = null;
                registration.Dispose();
            }
        }
        // One save after the loop persists the Status and LastRun values set above.
        SaveJobs();
        IsRunning = false;
        RaiseChanged();
    }

    public void PauseJob(BackupJob job)
    {
        if (CurrentRun?.Job != job) return;
        CurrentRun.Pause();
        job.Status = "Paused";
        RaiseChanged();
    }

    public void ResumeJob(BackupJob job)
    {
        if (CurrentRun?.Job != job) return;
        CurrentRun.Resume();
        job.Status = "Running";
        RaiseChanged();
    }

    public void StopJob(BackupJob job)
    {
        if (CurrentRun?.Job != job) return;
        // Status is not set here; RunJobsAsync marks the job Cancelled once Completion ends with
        // WasStopped.
        CurrentRun.Stop();
    }

    // ---- Agrégations du tableau de bord ----
    public int TotalJobs => Jobs.Count;
    public int ScheduledJobs => Jobs.Count(j => j.ScheduleEnabled);
    public int ErrorJobs => Jobs.Count(j => j.Status.StartsWith("Error", StringComparison.Ordinal));
    /// <summary>
    /// With no LastRun values, DefaultIfEmpty yields default(DateTime), Max returns it, and the
    /// pattern turns it into null.
    /// </summary>
    public DateTime? LastRunAny => Jobs.Where(j => j.LastRun != null).Select(j => j.LastRun!.Value).DefaultIfEmpty().Max() is { } last && last != default ? last : null;

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
