/*
 * Verifies a driver backup made by DriverBackupService before it is reviewed or used for a manual
 * installation. Every file named in DriverBackupManifest.json must exist under the backup's Drivers
 * folder with its recorded size and SHA-256, and no unlisted file may sit beside them; any
 * difference throws. The result compares the recorded computer and Windows details with this
 * computer and lists the verified INF packages relative to the Drivers folder. Nothing is
 * installed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValsaNex.Services;

public sealed record DriverRecoveryResult(
    string Directory, string DriversDirectory, DriverBackupManifest Manifest, List<string> InfFiles, bool IntegrityValid,
    bool ManufacturerMatches, bool ModelMatches, bool ArchitectureMatches, bool WindowsVersionMatches, string Assessment);

public static class DriverRecoveryService
{
    public static async Task<DriverRecoveryResult> VerifyBackupAsync(string directory, IProgress<string> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
            throw new InvalidOperationException("Select a driver backup folder.");
        string folder = Path.GetFullPath(directory);
        string manifestPath = Path.Combine(folder, "DriverBackupManifest.json");
        string drivers = Path.Combine(folder, "Drivers");
        if (!File.Exists(manifestPath)) throw new FileNotFoundException("Driver backup manifest not found.");
        if (!Directory.Exists(drivers)) throw new DirectoryNotFoundException("Driver package folder not found.");
        DriverBackupService.CheckAncestors(manifestPath);

        DriverBackupManifest manifest;
        using (var input = File.OpenRead(manifestPath))
            manifest = JsonSerializer.Deserialize<DriverBackupManifest>(input) ?? throw new InvalidDataException("Driver backup manifest is empty.");
        if (manifest.Files is null || manifest.Files.Count != manifest.FileCount)
            throw new InvalidDataException("Driver backup manifest is inconsistent.");
        progress.Report("Manifest files: " + manifest.FileCount);

        // Entries are resolved to full paths, so one that leads outside the Drivers folder, through
        // ".." or a rooted path, is refused.
        string root = Path.GetFullPath(drivers) + Path.DirectorySeparatorChar;
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var infFiles = new List<string>();
        int missing = 0, changed = 0;
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            string path = Path.GetFullPath(Path.Combine(drivers, file.RelativePath));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Manifest entry outside the backup: " + file.RelativePath);
            listed.Add(path);
            if (!File.Exists(path)) { missing++; progress.Report("[MISSING] " + file.RelativePath); continue; }
            DriverBackupService.CheckAncestors(path);
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            string hash = input.Length == file.Bytes ? Convert.ToHexString(await SHA256.HashDataAsync(input, token)) : "";
            if (!string.Equals(hash, file.SHA256, StringComparison.OrdinalIgnoreCase)) { changed++; progress.Report("[CHANGED] " + file.RelativePath); continue; }
            if (string.Equals(Path.GetExtension(path), ".inf", StringComparison.OrdinalIgnoreCase)) infFiles.Add(file.RelativePath);
            if (listed.Count % 100 == 0) progress.Report($"Verified {listed.Count}/{manifest.FileCount} files.");
        }
        int unlisted = 0;
        foreach (var path in DriverBackupService.EnumerateBackupFiles(drivers, token))
            if (!listed.Contains(Path.GetFullPath(path))) { unlisted++; progress.Report("[UNLISTED] " + Path.GetRelativePath(drivers, path)); }
        if (missing + changed + unlisted > 0)
            throw new IOException($"Backup integrity verification failed. Missing: {missing}, changed: {changed}, unlisted: {unlisted}.");

        var (manufacturer, model) = DriverBackupService.ReadComputerModel();
        return new(folder, Path.GetFullPath(drivers), manifest, infFiles, true,
            string.Equals(manifest.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase),
            string.Equals(manifest.Model, model, StringComparison.OrdinalIgnoreCase),
            string.Equals(manifest.Architecture, RuntimeInformation.OSArchitecture.ToString(), StringComparison.OrdinalIgnoreCase),
            string.Equals(manifest.WindowsVersion, RuntimeInformation.OSDescription, StringComparison.OrdinalIgnoreCase),
            "Backup files match their recorded SHA-256 fingerprints. Driver authenticity and compatibility require separate review.");
    }
}
