/*
 * Installs an approved catalogue package by running WinGet and records each attempt in the
 * operation history. InstallAsync wraps InstallCoreAsync and turns its exit code into a history
 * status. It writes the history entry in a finally block, whatever the outcome. InstallCoreAsync
 * refuses any package whose ID is not in the repository catalogue, then passes WinGet output lines
 * to the progress reporter.
 */
using System.Diagnostics;
using ValsaNex.Models;
using ValsaNex.Repositories;

namespace ValsaNex.Services;

public static class InstallationService
{
    public static async Task<int> InstallAsync(SoftwarePackage package, IProgress<string> progress)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(progress);

        var startedAt = DateTime.UtcNow;
        int? exitCode = null;
        // The status stays Failed when the core throws anything other than a cancellation, and
        // exitCode stays null.
        var status = "Failed";
        try
        {
            exitCode = await InstallCoreAsync(package, progress);
            status = OperationHistoryService.GetInstallerStatus(exitCode.Value);
            return exitCode.Value;
        }
        catch (OperationCanceledException)
        {
            status = "Cancelled";
            throw;
        }
        finally
        {
            try
            {
                // A history write that returns false is shown as progress. One that throws is
                // swallowed, so the install result or exception still reaches the caller.
                if (!OperationHistoryService.Record(package.Name, "Installation", "WinGet", status, startedAt, exitCode, out var historyError))
                    progress.Report("[HISTORY] " + historyError);
            }
            catch
            {
                // An audit-log failure must never change an installation result.
            }
        }
    }

    private static async Task<int> InstallCoreAsync(SoftwarePackage package, IProgress<string> progress)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The ID match is ordinal, so it is case-sensitive.
        if (!SoftwareRepository.GetPackages().Any(p => string.Equals(p.PackageId, package.PackageId, StringComparison.Ordinal)))
            throw new InvalidOperationException("Package is not in the approved TSI PRO catalogue.");
        var info = new ProcessStartInfo
        {
            FileName = await WinGetResolverService.ResolveAsync(),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // Each argument is added on its own, so the package ID passes as one argument without
        // manual quoting.
        foreach (var argument in new[] { "install", "--id", package.PackageId, "--exact", "--source", "winget", "--silent", "--no-upgrade", "--disable-interactivity" })
            info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress.Report(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress.Report(e.Data); };

        progress.Report(package.Name);
        if (!process.Start()) throw new InvalidOperationException("Unable to start WinGet.");
        // Asynchronous reading can only start after Start succeeds.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        // The parameterless wait also waits for the redirected output events to finish, so no
        // lines arrive after the exit code is returned.
        process.WaitForExit();
        return process.ExitCode;
    }
}
