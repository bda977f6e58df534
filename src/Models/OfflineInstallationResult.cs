/*
 * Records the outcome of installing one local package, including the original installer path, the
 * staged installer path and the hash. Successful treats a pending restart as success:
 * RestartRequired counts along with Completed, while Unknown, Cancelled, ValidationFailed and
 * Failed do not. Duration is meaningful only once both times are set.
 */
using System;

namespace ValsaNex.Models;

public enum OfflineInstallationStatus
{
    Unknown,
    Completed,
    RestartRequired,
    Cancelled,
    ValidationFailed,
    Failed
}

public class OfflineInstallationResult
{
    public string PackageName { get; set; } = "";
    public string PackageId { get; set; } = "";
    public OfflineInstallationStatus Status { get; set; }
    public int? ExitCode { get; set; }
    public string Message { get; set; } = "";
    public string InstallerPath { get; set; } = "";
    public string StagedInstallerPath { get; set; } = "";
    public string SHA256 { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public TimeSpan Duration => FinishedAt - StartedAt;
    public bool Successful =>
        Status == OfflineInstallationStatus.Completed ||
        Status == OfflineInstallationStatus.RestartRequired;
}
