/*
 * Copies a custom installer into a new staging subfolder under local application data. It checks
 * the copy's SHA-256 against the package's recorded hash before returning the copy's path. On any
 * failure the subfolder is deleted and the exception is rethrown; on success the copy stays for
 * the caller.
 */
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class InstallerStagingService
{
    private static readonly string StagingFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenvalor", "TSI-Pro", "Staging");

    public static string StagingPath => StagingFolder;

    public static async Task<string> StageAsync(CustomSoftwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!File.Exists(package.InstallerPath)) throw new FileNotFoundException("Original installer is unavailable.", package.InstallerPath);
        if (!InstallerVerificationService.IsSupportedInstaller(package.InstallerPath))
            throw new InvalidOperationException("Unsupported installer format.");
        // A new GUID folder for each call keeps installers with the same file name from colliding.
        var folder = Path.Combine(StagingFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, Path.GetFileName(package.InstallerPath));
        try
        {
            // CreateNew on the target makes the copy fail rather than overwrite an existing file.
            await using (var source = new FileStream(package.InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true))
            await using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                await source.CopyToAsync(target);
                await target.FlushAsync();
            }
            // Protect against verify-before-stage races: staged executable must match approved hash.
            if (!await InstallerVerificationService.VerifySHA256Async(destination, package.SHA256))
                throw new InvalidDataException("Installer integrity verification failed.");
            return destination;
        }
        catch
        {
            // Cleanup errors are ignored so that the original exception is the one rethrown.
            try { Directory.Delete(folder, recursive: true); } catch { /* ignore */ }
            throw;
        }
    }
}
