/*
 * Runs one offline installation at a time. It rejects silent or custom arguments, validates the
 * package and stages a local copy. It re-checks that copy's hash and security assessment, launches
 * it through msiexec or directly, and maps the exit code to a status. A process-wide semaphore
 * serializes the work from validation through the installer's exit. Every outcome that enters the
 * try block, including exceptions, ends in the finally block, which stamps the finish time,
 * records history and writes a log line. Progress text goes to the caller's IProgress, in Spanish
 * when the current language is "es" and otherwise in English.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class OfflineInstallationService
{
    /// <summary>
    /// Shared by all calls, this one-slot semaphore lets a single installation run its checks and
    /// installer at a time. A second caller waits at WaitAsync until the first reaches the finally
    /// block.
    /// </summary>
    private static readonly SemaphoreSlim OperationLock = new(1, 1);

    private static string Local(string en, string es) =>
        LanguageService.CurrentLanguage == "es" ? es : en;

    public static async Task<OfflineInstallationResult> InstallAsync(
        CustomSoftwarePackage package,
        IProgress<string> progress)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(progress);

        // The result is created before the lock is taken, so StartedAt includes any time spent
        // waiting behind another installation.
        var result = new OfflineInstallationResult
        {
            PackageName = package.Name,
            PackageId = package.Id,
            InstallerPath = package.InstallerPath,
            StartedAt = DateTime.Now
        };

        // Awaited outside the try, so a failed wait never reaches the finally block that releases
        // a slot this call never held.
        await OperationLock.WaitAsync();

        try
        {
            progress.Report(Local($"Preparing {package.Name}...", $"Preparando {package.Name}..."));

            // A silent-installation request or any non-blank silent arguments end here as
            // ValidationFailed, before validation or staging. Because of this, installers start
            // only with the fixed argument lists below.
            if (package.SilentInstallation || !string.IsNullOrWhiteSpace(package.SilentArguments))
            {
                result.Status = OfflineInstallationStatus.ValidationFailed;
                result.Message = Local(
                    "Custom and silent arguments are not yet supported.",
                    "Los argumentos personalizados y silenciosos aún no son compatibles.");
                return result;
            }

            // The validation supplies both the pass/fail decision and the hash later stored in
            // result.SHA256. A failure is reported with a [VALIDATION] prefix and returns without
            // staging.
            var validation = await InstallerValidationService.ValidateAsync(package);
            if (!validation.IsValid)
            {
                result.Status = OfflineInstallationStatus.ValidationFailed;
                result.Message = validation.Message;
                progress.Report("[VALIDATION] " + validation.Message);
                return result;
            }

            progress.Report(Local("Preparing local installer copy...", "Preparando copia local del instalador..."));
            var stagedPath = await InstallerStagingService.StageAsync(package);
            result.StagedInstallerPath = stagedPath;

            // This read handle is held until the try block exits. With FileShare.Read, other
            // readers can open the staged file, but any opener asking for write access is refused.
            // As a result, the bytes hashed and assessed below are the bytes launched.
            await using var executionLock = new FileStream(
                stagedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            result.SHA256 = validation.ActualHash;
            progress.Report(Local(
                "[SECURITY] Installer integrity verified.",
                "[SEGURIDAD] Integridad del instalador verificada."));

            // The comparison is on the lower-cased extension, so "SETUP.MSI" takes the msiexec
            // branch. Any extension other than .msi or .exe throws and ends as Failed with that
            // message.
            string extension = Path.GetExtension(stagedPath).ToLowerInvariant();
            bool isMsi = extension == ".msi";

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(stagedPath)!
            };

            if (isMsi)
            {
                // msiexec is taken by full path from the system directory. /i installs the staged
                // package, and /norestart asks Windows Installer not to restart the machine
                // itself.
                startInfo.FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                startInfo.ArgumentList.Add("/i");
                startInfo.ArgumentList.Add(stagedPath);
                startInfo.ArgumentList.Add("/norestart");
            }
            else if (extension == ".exe")
            {
                startInfo.FileName = stagedPath;
            }
            else
            {
                throw new InvalidOperationException("Unsupported installer format.");
            }

            if (package.RequiresAdministrator)
            {
                // The runas verb only applies because UseShellExecute is true. If the elevation
                // prompt is declined, Process.Start throws the Win32Exception handled below as
                // Cancelled.
                startInfo.Verb = "runas";
                progress.Report(Local(
                    "Administrator approval requested.",
                    "Se solicita autorización de administrador."));
            }

            // This second hash check runs on the staged copy, compared with the package's expected
            // SHA256, while the handle above blocks writers.
            if (!await InstallerVerificationService.VerifySHA256Async(stagedPath, package.SHA256))
            {
                result.Status = OfflineInstallationStatus.ValidationFailed;
                result.Message = Local(
                    "Staged installer integrity check failed.",
                    "Error de integridad del instalador local.");
                return result;
            }

            progress.Report(Local($"Installing {package.Name}...", $"Instalando {package.Name}..."));
            progress.Report(Local(
                "[SECURITY] Checking digital signature...",
                "[SEGURIDAD] Verificando firma digital..."));

            // Reason is always reported, and the publisher is reported only for a trusted
            // signature. CanInstall alone decides whether the installer runs.
            var securityAssessment = await InstallationSecurityService.AssessAsync(
                stagedPath,
                package.SHA256);
            progress.Report("[SECURITY] " + securityAssessment.Reason);

            if (securityAssessment.Signature is not null)
            {
                progress.Report("[SIGNATURE] " + securityAssessment.Signature.Status);

                if (securityAssessment.Signature.IsTrusted)
                {
                    progress.Report("[PUBLISHER] " + securityAssessment.Signature.Publisher);
                }
            }

            if (!securityAssessment.CanInstall)
            {
                result.Status = OfflineInstallationStatus.ValidationFailed;
                result.Message = "[SECURITY] " + securityAssessment.Reason;
                return result;
            }

            progress.Report(Local(
                "[SECURITY] Pre-installation checks passed.",
                "[SEGURIDAD] Verificaciones previas superadas."));

            // With shell execution, Process.Start can return null when no new process is started,
            // so that case becomes an exception.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Unable to monitor installer process.");

            await process.WaitForExitAsync();
            int exitCode = process.ExitCode;
            result.ExitCode = exitCode;

            // For MSI, 3010 (restart required) and 1641 (restart initiated) become
            // RestartRequired, and 1602 (user cancelled) becomes Cancelled. Any other nonzero
            // code, including 3010 from an EXE, is Failed with the code in the message.
            if (exitCode == 0)
            {
                result.Status = OfflineInstallationStatus.Completed;
                result.Message = Local(
                    "Installer process completed successfully.",
                    "El proceso de instalación finalizó correctamente.");
            }
            else if (
                isMsi &&
                (exitCode == 3010 || exitCode == 1641))
            {
                result.Status = OfflineInstallationStatus.RestartRequired;
                result.Message = Local(
                    "Installation completed. Restart required or initiated.",
                    "Instalación finalizada. Reinicio necesario o iniciado.");
            }
            else if (isMsi && exitCode == 1602)
            {
                result.Status = OfflineInstallationStatus.Cancelled;
                result.Message = Local("Installation cancelled.", "Instalación cancelada.");
            }
            else
            {
                result.Status = OfflineInstallationStatus.Failed;
                result.Message = Local(
                    $"Installer returned exit code {exitCode}.",
                    $"El instalador devolvió el código {exitCode}.");
            }
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Windows "operation cancelled" code raised when elevation is
            // refused. Other Win32 errors fall to the general handler.
            result.Status = OfflineInstallationStatus.Cancelled;
            result.Message = Local(
                "Administrator approval or execution was cancelled.",
                "Se canceló la autorización o ejecución.");
        }
        catch (Exception ex)
        {
            result.Status = OfflineInstallationStatus.Failed;
            result.Message = ex.Message;
        }
        finally
        {
            // The lock is released before history and logging, so the next installation can start
            // while this one is still being recorded.
            result.FinishedAt = DateTime.Now;
            OperationLock.Release();

            try
            {
                // The history source uses the original path, not the staged copy. A path beginning
                // with \\ counts as Network / NAS; otherwise the root's drive type decides, so a
                // USB stick at E:\ gives Removable / USB. An error reading the drive gives
                // Offline.
                string historySource = "Local";
                if (package.InstallerPath.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    historySource = "Network / NAS";
                }
                else
                {
                    // Try to determine drive type
                    try
                    {
                        string? root = Path.GetPathRoot(package.InstallerPath);
                        if (!string.IsNullOrEmpty(root))
                        {
                            var drive = new DriveInfo(root);
                            historySource = drive.DriveType switch
                            {
                                DriveType.Removable => "Removable / USB",
                                DriveType.Network => "Network / NAS",
                                _ => "Local"
                            };
                        }
                    }
                    catch
                    {
                        historySource = "Offline";
                    }
                }

                // Enum names become display text: Completed becomes Successful, RestartRequired
                // and ValidationFailed gain spaces, and other names such as Cancelled pass through
                // unchanged.
                string historyStatus = result.Status.ToString();
                if (historyStatus == "Completed") historyStatus = "Successful";
                if (historyStatus == "RestartRequired") historyStatus = "Restart required";
                if (historyStatus == "ValidationFailed") historyStatus = "Validation failed";

                // A failed history write reports only a [HISTORY] warning, and the empty catch
                // keeps any exception here from replacing the installation result.
                if (!OperationHistoryService.Record(
                        package.Name,
                        "Installation",
                        historySource,
                        historyStatus,
                        result.StartedAt,
                        result.ExitCode,
                        out string historyWarning))
                {
                    progress.Report("[HISTORY] " + historyWarning);
                }
            }
            catch { }

            try
            {
                // Reporting and logging sit in their own try, so a failing progress handler or log
                // writer cannot turn a finished result into an exception.
                progress.Report(result.Message);
                TechnicalLogService.Write(
                    $"[OFFLINE] {result.PackageName} | " +
                    $"Status: {result.Status} | " +
                    $"Exit code: {result.ExitCode} | " +
                    $"Duration: {result.Duration.TotalSeconds:F1}s | " +
                    $"Message: {result.Message}");
            }
            catch
            {
            }
        }

        return result;
    }
}
