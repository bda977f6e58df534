/*
 * Runs a deployment queue one task at a time with the service its Type names: catalogue installs
 * and updates through WinGet, local packages through OfflineInstallationService. Each task's
 * Status, Message, ExitCode and times are set on the task itself, so the window's list shows them.
 * A cancelled token marks the tasks not yet started Cancelled. Only one run may be active.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class UnifiedDeploymentService
{
    /// <summary>
    /// Holds 0 when idle and 1 while ExecuteAsync runs; it is set only by the Interlocked.Exchange
    /// below, cleared in that method's finally block and read through IsRunning.
    /// </summary>
    private static int running;

    public static bool IsRunning => Volatile.Read(ref running) == 1;

    private static string Local(string en, string es) =>
        LanguageService.CurrentLanguage == "es" ? es : en;

    public static async Task<DeploymentSummary> ExecuteAsync(
        List<DeploymentTask> tasks,
        IProgress<string> status,
        IProgress<double> progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        // Exchange stores 1 and returns the previous value, so only the first of two concurrent
        // calls sees 0. The second throws here, before the try block, so it never reaches the
        // finally that would clear the flag the first run still holds.
        if (Interlocked.Exchange(ref running, 1) == 1)
            throw new InvalidOperationException(Local("A deployment is already running.", "Ya hay un despliegue en curso."));

        var summary = new DeploymentSummary { StartedAt = DateTime.Now, Tasks = tasks };

        try
        {
            foreach (var task in tasks)
            {
                // The token is checked only between tasks and is never passed to RunAsync, so a
                // task that has already started runs to its end; every later task is then marked
                // Cancelled.
                if (token.IsCancellationRequested)
                {
                    task.Status = DeploymentStatus.Cancelled;
                    task.Message = task.Detail = Local("Cancelled before start.", "Cancelado antes de iniciar.");
                    progress.Report(summary.Progress);
                    continue;
                }

                task.Status = DeploymentStatus.Running;
                task.StartedAt = DateTime.Now;
                status.Report($"[{task.Type}] {task.Name}");
                progress.Report(summary.Progress);

                try
                {
                    // Any exception from a service marks just this task Failed with the
                    // exception's message, and the loop moves on to the next task.
                    await RunAsync(task, status);
                }
                catch (Exception ex)
                {
                    task.Status = DeploymentStatus.Failed;
                    task.Message = ex.Message;
                }

                task.FinishedAt = DateTime.Now;
                // Detail is given the same text as Message once the outcome is known.
                task.Detail = task.Message;
                status.Report($"[{task.Status}] {task.Name}: {task.Message}");
                progress.Report(summary.Progress);
            }
        }
        finally
        {
            summary.FinishedAt = DateTime.Now;
            // Clearing the flag here means a throwing progress or status callback still lets a
            // later run start.
            Volatile.Write(ref running, 0);
        }

        return summary;
    }

    private static async Task RunAsync(DeploymentTask task, IProgress<string> status)
    {
        if (task.Type == DeploymentType.OfflineInstallation)
        {
            var result = await OfflineInstallationService.InstallAsync(task.OfflinePackage!, status);
            task.ExitCode = result.ExitCode;
            task.Message = result.Message;
            // ValidationFailed maps to Blocked; any status not listed here maps to Failed.
            task.Status = result.Status switch
            {
                OfflineInstallationStatus.Completed => DeploymentStatus.Completed,
                OfflineInstallationStatus.RestartRequired => DeploymentStatus.RestartRequired,
                OfflineInstallationStatus.Cancelled => DeploymentStatus.Cancelled,
                OfflineInstallationStatus.ValidationFailed => DeploymentStatus.Blocked,
                _ => DeploymentStatus.Failed
            };
            return;
        }

        // Any type other than OfflineInstallation or SoftwareUpdate goes to InstallationService.
        // The null-forgiving operators expect the package property that matches the type to be
        // set.
        int exitCode = task.Type == DeploymentType.SoftwareUpdate
            ? await SoftwareUpdateService.UpgradeAsync(task.UpdatePackage!, status)
            : await InstallationService.InstallAsync(task.OnlinePackage!, status);

        task.ExitCode = exitCode;
        task.Message = OperationHistoryService.GetInstallerStatus(exitCode);
        // The match is on exact English texts from GetInstallerStatus, so any other text maps to
        // Failed.
        task.Status = task.Message switch
        {
            "Successful" => DeploymentStatus.Completed,
            "Restart required" or "Restart initiated" => DeploymentStatus.RestartRequired,
            "Already installed" or "No applicable update" => DeploymentStatus.Skipped,
            _ => DeploymentStatus.Failed
        };
    }
}
