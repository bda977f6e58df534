/*
 * One unit of work in a deployment: Type selects which of the three package references applies,
 * and Status starts at Pending and moves through the listed states. ExitCode, Message and the
 * timestamps record the result. Duration stays zero until both StartedAt and FinishedAt are set.
 * Detail holds the text a deployment run shows for the task.
 */
using System;

namespace ValsaNex.Models;

public enum DeploymentType
{
    OnlineInstallation,
    OfflineInstallation,
    SoftwareUpdate
}

public enum DeploymentStatus
{
    Pending,
    Running,
    Completed,
    Skipped,
    Cancelled,
    Blocked,
    RestartRequired,
    Failed
}

public class DeploymentTask
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public DeploymentType Type { get; set; }
    public DeploymentStatus Status { get; set; } = DeploymentStatus.Pending;
    public string Message { get; set; } = "";
    public string Detail { get; set; } = "";
    public SoftwarePackage? OnlinePackage { get; set; }
    public CustomSoftwarePackage? OfflinePackage { get; set; }
    public SoftwareUpdate? UpdatePackage { get; set; }
    public int? ExitCode { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public TimeSpan Duration => StartedAt is null || FinishedAt is null
        ? TimeSpan.Zero
        : FinishedAt.Value - StartedAt.Value;
}
