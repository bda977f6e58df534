/*
 * Builds a history entry with UTC start and completion times and passes it to the repository. Any
 * exception becomes a false return plus a message naming only the exception type. A separate
 * helper maps installer exit codes to display text.
 */
using System;
using ValsaNex.Repositories;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class OperationHistoryService
{
    public static bool Record(string name, string operationType, string source, string status, DateTime startedAt, int? exitCode, out string error)
    {
        error = "";
        try
        {
            var entry = new OperationHistoryEntry
            {
                Name = name,
                OperationType = operationType,
                Source = source,
                Status = status,
                StartedAt = startedAt.ToUniversalTime(),
                CompletedAt = DateTime.UtcNow,
                ExitCode = exitCode
            };
            OperationHistoryRepository.Add(entry);
            return true;
        }
        catch (Exception ex)
        {
            error = "History recording failed: " + ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Codes not listed here, such as 1602, all map to Failed.
    /// </summary>
    public static string GetInstallerStatus(int exitCode)
    {
        return exitCode switch
        {
            0 => "Successful",
            3010 => "Restart required",
            1641 => "Restart initiated",
            unchecked((int)0x8A150061) => "Already installed",
            unchecked((int)0x8A15002B) => "No applicable update",
            _ => "Failed"
        };
    }
}
