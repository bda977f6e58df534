/*
 * Summarises one deployment run; each count is recomputed from the task statuses on every read.
 * Processed counts every status except Pending and Running, so Progress reaches 100 only when
 * nothing is waiting or running. For example, four tasks with 2 Completed, 1 Failed and 1 Running
 * give 75. An empty task list gives 0 rather than dividing by zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNex.Models;

public class DeploymentSummary
{
    public string SessionId { get; set; } = Guid.NewGuid().ToString();
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public List<DeploymentTask> Tasks { get; set; } = new();

    public int Total => Tasks.Count;
    public int Completed => Tasks.Count(t => t.Status == DeploymentStatus.Completed);
    public int Failed => Tasks.Count(t => t.Status == DeploymentStatus.Failed);
    public int Blocked => Tasks.Count(t => t.Status == DeploymentStatus.Blocked);
    public int Skipped => Tasks.Count(t => t.Status == DeploymentStatus.Skipped);
    public int Cancelled => Tasks.Count(t => t.Status == DeploymentStatus.Cancelled);
    public int RestartRequired => Tasks.Count(t => t.Status == DeploymentStatus.RestartRequired);
    public int Pending => Tasks.Count(t => t.Status == DeploymentStatus.Pending);
    public int Processed => Completed + Failed + Blocked + Skipped + Cancelled + RestartRequired;
    public double Progress => Total == 0 ? 0 : Processed * 100.0 / Total;
    public TimeSpan Duration => FinishedAt - StartedAt;
    /// <summary>
    /// Only Failed and Blocked count as issues; cancelled, restart-required and pending tasks leave
    /// this false.
    /// </summary>
    public bool HasIssues => Failed > 0 || Blocked > 0;
}
