/*
 * Defines a queue item, a saved profile and a count of run results. A DeploymentTask refers to one
 * of three package kinds, and its Type value decides which package property the window reads. A
 * DeploymentProfile keeps only package ids, which are matched against the catalogues again when
 * loaded. DeploymentSummary holds per-status totals for a finished run.
 */
using System;
using System.Collections.Generic;

namespace ValsaNex.Models;

public enum DeploymentType { OnlineInstallation, OfflineInstallation, SoftwareUpdate }

public enum DeploymentStatus { Pending, Running, Completed, Failed, Cancelled, Blocked, RestartRequired }

public class DeploymentTask
{
    /// <summary>
    /// Defaults to a new GUID as 32 hex digits with no hyphens, so each task built without an
    /// explicit Id gets a distinct one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public DeploymentType Type { get; init; }
    public DeploymentStatus Status { get; set; } = DeploymentStatus.Pending;
    public string Detail { get; set; } = "";
    public SoftwarePackage? OnlinePackage { get; init; }
    public CustomSoftwarePackage? OfflinePackage { get; init; }
    public SoftwareUpdate? UpdatePackage { get; init; }
}

public class DeploymentProfile
{
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<string> OnlinePackageIds { get; set; } = [];
    public List<string> OfflinePackageIds { get; set; } = [];
}

public class DeploymentSummary
{
    public int Completed { get; set; }
    public int Failed { get; set; }
    public int Cancelled { get; set; }
    public int Blocked { get; set; }
    public int RestartRequired { get; set; }
    public int Pending { get; set; }
    /// <summary>
    /// Only Failed and Blocked count as issues; cancelled, restart-required and pending tasks leave
    /// this false.
    /// </summary>
    public bool HasIssues => Failed > 0 || Blocked > 0;
}
