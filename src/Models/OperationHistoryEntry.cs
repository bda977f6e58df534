/*
 * One record of the operation history. DurationSeconds truncates to whole seconds and clamps at
 * zero, so a completion time earlier than the start gives 0. ExitCodeDisplay prints the code as
 * unsigned hex, so -1 shows as 0xFFFFFFFF; a null code shows "-".
 */
using System;

namespace ValsaNex.Models;

public class OperationHistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string Source { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
    public int? ExitCode { get; set; }

    public long DurationSeconds =>
        Math.Max(0, (long)(CompletedAt - StartedAt).TotalSeconds);

    public string LocalDate => CompletedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string ExitCodeDisplay => ExitCode is null ? "-" : $"0x{(uint)ExitCode.Value:X8}";
}
