/*
 * Removes one MSI application through msiexec and reports whether the queue may go on.
 * ExecuteOneAsync reruns the single-entry PrepareQueue check, then starts msiexec to uninstall by
 * product code without a restart. On a zero exit code it confirms removal by querying Windows
 * Installer again and rescanning the registry inventory. ContinueQueue is true only when that
 * confirmation succeeds, so a failed check, a nonzero exit code or an unconfirmed removal stops
 * the queue.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
namespace ValsaNex.Services;

/// <summary>
/// RemovalVerified and ContinueQueue are set to the same value in every result. ExitCode is null
/// when msiexec was never started.
/// </summary>
public sealed record BatchExecutionResult(
    string Application,
    int? ExitCode,
    bool RemovalVerified,
    bool ContinueQueue,
    string Assessment);

public static class BatchUninstallExecutionService
{
    public static async Task<BatchExecutionResult> ExecuteOneAsync(
        BatchUninstallCandidate candidate,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // Throws when the current process is elevated, before any identity check or removal takes
        // place.
        if (WindowsRepairService.IsAdministrator())
        {
            throw new InvalidOperationException(
                "Run TSI PRO without elevation.");
        }

        if (!Guid.TryParseExact(candidate.ProductCode, "B", out var productCode) ||
            productCode == Guid.Empty)
        {
            throw new InvalidOperationException("Invalid MSI product identity.");
        }

        // The entry is rechecked right before removal, so a change made after the queue was
        // prepared stops this entry without running msiexec.
        var review = BatchUninstallerService.PrepareQueue(
            new[] { candidate },
            token);

        if (review.Count != 1 || !review[0].ReadyForReview)
        {
            return new BatchExecutionResult(
                candidate.Name,
                null,
                false,
                false,
                "Application identity validation failed.");
        }

        var msiexec = Path.Combine(
            Environment.SystemDirectory,
            "msiexec.exe");

        if (!File.Exists(msiexec))
        {
            throw new FileNotFoundException(
                "Windows Installer executable missing.");
        }

        // With ArgumentList and UseShellExecute set to false, each argument is passed separately
        // and msiexec starts directly from the system directory rather than through the shell.
        var start = new ProcessStartInfo
        {
            FileName = msiexec,
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory
        };

        start.ArgumentList.Add("/x");
        // The code comes from the parsed Guid, so msiexec always receives a well-formed braced
        // GUID rather than the caller's raw text.
        start.ArgumentList.Add(productCode.ToString("B"));
        start.ArgumentList.Add("/norestart");

        token.ThrowIfCancellationRequested();

        using var process = Process.Start(start) ??
            throw new InvalidOperationException(
                "Windows Installer could not start.");

        // This wait takes no token, so cancellation after launch does not end the wait for
        // msiexec.
        await process.WaitForExitAsync();
        var exitCode = process.ExitCode;

        // Every nonzero code, including the restart codes 3010 and 1641, is reported as unverified
        // and stops the queue.
        if (exitCode != 0)
        {
            var explanation = exitCode switch
            {
                1602 => "Cancelled by user.",
                1603 => "Fatal Windows Installer error.",
                1618 => "Another installation is running.",
                1641 => "Restart initiated by installer.",
                3010 => "Restart required.",
                _ => $"Unexpected MSI exit code: {exitCode}"
            };

            return new BatchExecutionResult(
                candidate.Name,
                exitCode,
                false,
                false,
                explanation);
        }

        try
        {
            var verification = MsiIdentityVerificationService
                .Inspect(candidate.ProductCode);

            // The rescan has its own 90-second limit, independent of the caller's token. If that
            // limit runs out, the resulting cancellation is caught below and the removal counts as
            // unconfirmed.
            using var inventoryTimeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(90));

            var inventory = BatchUninstallerService.LoadInventory(
                inventoryTimeout.Token);

            var visible = inventory.Applications.Any(
                application => string.Equals(
                    application.ProductCode,
                    candidate.ProductCode,
                    StringComparison.OrdinalIgnoreCase));

            // Removal is confirmed only when Windows Installer reports the registration absent, no
            // scanned context still lists the product and the rescan produced no warnings, since a
            // context that could not be read might still hold it.
            var removed = verification.RegistrationAbsent &&
                          !visible &&
                          inventory.Warnings.Count == 0;

            return new BatchExecutionResult(
                candidate.Name,
                exitCode,
                removed,
                removed,
                removed
                    ? "Removal confirmed in queried contexts."
                    : "Removal could not be confirmed. Queue stopped.");
        }
        catch (Exception ex)
        {
            return new BatchExecutionResult(
                candidate.Name,
                exitCode,
                false,
                false,
                $"Post-uninstall verification failed: {ex.Message}");
        }
    }
}
