/*
 * Result of one install attempt: installed, skipped or failed.
 */
namespace ValsaNex.Services;

public enum InstallationOutcome
{
    Installed,
    Skipped,
    Failed
}
