/*
 * Exports the machine's third-party driver packages with the system pnputil tool into a new,
 * uniquely named folder under a checked local destination, then hashes every file, rehashes it and
 * re-lists the tree before writing a manifest. CreateBackupAsync drives the whole path, and
 * ValidateDestination, CheckAncestors and EnumerateBackupFiles refuse filesystem links at each
 * level they inspect. A marker keeps the name BACKUP-INCOMPLETE.txt until the manifest has been
 * written and read back, so a failed run leaves a folder that is visibly unverified.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaNex.Services;

public static class DriverBackupService
{
    /// <summary>
    /// Reports failure, including cancellation, by throwing; once the folder exists nothing is
    /// deleted, so partial output stays on disk. Steps must run in order: pnputil must exit with
    /// code 0, then files are listed, hashed, rehashed against the recorded sizes and fingerprints,
    /// and re-listed before the manifest is written.
    /// </summary>
    public static async Task<DriverBackupResult> CreateBackupAsync(
        string? selectedDestination, IProgress<string> progress, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!WindowsRepairService.IsAdministrator())
            throw new InvalidOperationException("Administrator permission is required for driver export.");

        string destination = ValidateDestination(selectedDestination);
        var model = ReadComputerModel();
        string os = RuntimeInformation.OSDescription;
        string architecture = RuntimeInformation.OSArchitecture.ToString();
        string id = Guid.NewGuid().ToString("N");
        // Example: manufacturer "A/B." becomes "A_B", and the name ends with a yyyyMMdd-HHmmss
        // local timestamp plus the first 8 of the GUID's 32 hex digits, so two runs in the same
        // second still differ.
        string folderName = $"{SafeName(model.Manufacturer)}_{SafeName(model.Model)}_{architecture}_" +
            $"{DateTime.Now:yyyyMMdd-HHmmss}_{id[..8]}";
        string folder = Path.Combine(destination, folderName);
        // Checked first because CreateDirectory succeeds silently on an existing folder, which
        // would mix two runs.
        if (Directory.Exists(folder)) throw new IOException("Backup folder already exists.");
        Directory.CreateDirectory(folder);
        // Runs after creation because File.GetAttributes needs every level, including the new
        // folder, to exist.
        CheckAncestors(folder);
        string packages = Path.Combine(folder, "Drivers");
        Directory.CreateDirectory(packages);
        string marker = Path.Combine(folder, "BACKUP-INCOMPLETE.txt");
        // Written before any export so an interrupted or failed run leaves this marker behind.
        File.WriteAllText(marker, "Backup is not yet verified.", new UTF8Encoding(false));

        progress.Report("Manufacturer: " + model.Manufacturer);
        progress.Report("Computer model: " + model.Model);
        progress.Report("Architecture: " + architecture);
        progress.Report("Destination: " + folder);
        string pnputil = Path.Combine(Environment.SystemDirectory, "pnputil.exe");
        if (!File.Exists(pnputil)) throw new FileNotFoundException("Windows PnPUtil is unavailable.");

        var psi = new ProcessStartInfo
        {
            FileName = pnputil, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Environment.SystemDirectory
        };
        // ArgumentList passes each item as its own argument, so spaces in the Drivers path need no
        // manual quoting.
        psi.ArgumentList.Add("/export-driver");
        psi.ArgumentList.Add("*");
        psi.ArgumentList.Add(packages);

        token.ThrowIfCancellationRequested();
        progress.Report("Exporting third-party driver packages...");
        using var process = Process.Start(psi) ??
            throw new InvalidOperationException("Driver export could not start.");
        // Both redirected streams are read at once; reading only one could let the other pipe fill
        // and stall pnputil before it exits.
        var stdout = DrainOutputAsync(process.StandardOutput, progress);
        var stderr = DrainOutputAsync(process.StandardError, progress);
        await Task.WhenAll(stdout, stderr, process.WaitForExitAsync(default));
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Driver export failed. Exit code: {process.ExitCode}. Incomplete backup retained.");

        token.ThrowIfCancellationRequested();
        progress.Report("Building SHA256 backup manifest...");
        var exportedFiles = EnumerateBackupFiles(packages, token);
        if (exportedFiles.Count == 0) throw new IOException("No driver package files exported.");

        var records = new List<DriverBackupFile>();
        long totalBytes = 0; int infCount = 0;
        foreach (var path in exportedFiles)
        {
            token.ThrowIfCancellationRequested();
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Size is taken before hashing and later compared in the rehash pass.
            long length = input.Length;
            using var sha = SHA256.Create();
            string hash = Convert.ToHexString(await sha.ComputeHashAsync(input, token));
            // Stored relative to Drivers, so manifest entries do not depend on where the backup
            // folder sits.
            string relative = Path.GetRelativePath(packages, path);
            records.Add(new(relative, length, hash));
            // checked makes a total beyond long.MaxValue throw OverflowException instead of
            // wrapping negative.
            totalBytes = checked(totalBytes + length);
            // Case-insensitive, so "OEM1.INF" counts; an export without any INF is treated as
            // failed below.
            if (string.Equals(Path.GetExtension(path), ".inf", StringComparison.OrdinalIgnoreCase)) infCount++;
            if (records.Count % 100 == 0) progress.Report($"Hashed {records.Count}/{exportedFiles.Count} files.");
        }
        if (infCount == 0) throw new IOException("No INF packages detected.");

        progress.Report("Verifying exported file integrity...");
        int verified = 0;
        foreach (var record in records)
        {
            token.ThrowIfCancellationRequested();
            // Rebuilt from the stored relative path, link-checked and reopened, so a file replaced
            // after hashing fails on size or fingerprint.
            string exported = Path.Combine(packages, record.RelativePath);
            CheckAncestors(exported);
            await using var input = new FileStream(exported, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            if (input.Length != record.Bytes) throw new IOException("Exported file size changed.");
            using var sha = SHA256.Create();
            string hash = Convert.ToHexString(await sha.ComputeHashAsync(input, token));
            if (!string.Equals(hash, record.SHA256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Exported file fingerprint changed.");
            if (++verified % 100 == 0) progress.Report($"Verified {verified}/{records.Count} files.");
        }

        var finalFiles = EnumerateBackupFiles(packages, token);
        // Case-insensitive set comparison catches files added or removed since the first listing,
        // whatever order the walk returned them in.
        if (!exportedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(finalFiles))
            throw new IOException("Backup file inventory changed.");

        var manifest = new DriverBackupManifest(
            id, model.Manufacturer, model.Model, os, architecture, DateTime.UtcNow,
            records.Count, infCount, totalBytes, records,
            "Exported files verified. Driver compatibility and restoration require separate validation.");
        string manifestPath = Path.Combine(folder, "DriverBackupManifest.json");
        // CreateNew throws rather than overwrite an existing manifest; Flush(true) pushes the data
        // through to disk before it is read back.
        await using (var output = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, manifest, new JsonSerializerOptions { WriteIndented = true }, token);
            output.Flush(true);
        }
        using (var input = File.OpenRead(manifestPath))
        {
            // The read-back must parse and match this run's id, file count and INF count, or the
            // marker keeps its incomplete name.
            var verifiedManifest = JsonSerializer.Deserialize<DriverBackupManifest>(input);
            if (verifiedManifest is null || verifiedManifest.Id != id ||
                verifiedManifest.FileCount != records.Count || verifiedManifest.InfCount != infCount)
                throw new IOException("Backup manifest verification failed.");
        }
        // Rewrite then rename, so the verified name appears only after every check above has
        // passed.
        File.WriteAllText(marker, "Exported files verified. Restoration not tested.");
        File.Move(marker, Path.Combine(folder, "BACKUP-FILES-VERIFIED.txt"));
        progress.Report("Driver backup files verified.");
        return new(folder, manifestPath, manifest);
    }

    /// <summary>
    /// Makes a folder-name part: invalid file-name and control characters become '_', outer spaces
    /// and trailing dots go, and the result is capped at 50 characters, trimmed again after the
    /// cut. Example: "  X:Y. " becomes "X_Y"; anything that ends up blank becomes "Unknown".
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string result = new(value.Select(c =>
            invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        result = result.Trim().TrimEnd('.', ' ');
        if (result.Length > 50) result = result[..50].TrimEnd('.', ' ');
        return string.IsNullOrWhiteSpace(result) ? "Unknown" : result;
    }

    /// <summary>
    /// Walks from the path up through each parent until GetDirectoryName yields null at the root,
    /// throwing if any level is a reparse point such as a symbolic link or junction. Each level
    /// must exist, since File.GetAttributes throws for a missing path.
    /// </summary>
    internal static void CheckAncestors(string path)
    {
        for (string? current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Filesystem links are not supported.");
        }
    }

    /// <summary>
    /// Trailing backslashes are dropped so "C:\Windows\" equals "C:\Windows", and the added
    /// separator in the prefix test stops "C:\WindowsOld" counting as inside "C:\Windows"; case is
    /// ignored.
    /// </summary>
    private static bool IsSameOrInside(string path, string directory)
    {
        string root = Path.GetFullPath(directory).TrimEnd('\\');
        string fullPath = Path.GetFullPath(path).TrimEnd('\\');
        return string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only a rooted, non-UNC, control-free path to an existing folder on a fixed or
    /// removable drive, outside the Windows, Program Files, shared application data and application
    /// folders, with no link on the way; returns the normalized full path.
    /// </summary>
    private static string ValidateDestination(string? destination)
    {
        if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination) ||
            destination.StartsWith(@"\\") || destination.Any(char.IsControl))
            throw new InvalidOperationException("Select a standard local backup folder.");
        string full = Path.GetFullPath(destination);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Backup destination unavailable.");
        string root = Path.GetPathRoot(full) ?? throw new InvalidOperationException("Invalid destination drive.");
        // A colon past the root, as in C:\a:b, is rejected; the drive's own colon lies inside
        // root.
        if (destination[root.Length..].Contains(':')) throw new InvalidOperationException("Unsupported destination path.");
        var drive = new DriveInfo(root);
        if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            throw new InvalidOperationException("Select a local disk or removable drive.");
        string[] protectedRoots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppContext.BaseDirectory
        };
        // Blank folder paths are skipped because Path.GetFullPath throws on an empty string.
        foreach (string protectedPath in protectedRoots)
            if (!string.IsNullOrWhiteSpace(protectedPath) && IsSameOrInside(full, protectedPath))
                throw new InvalidOperationException("Protected backup destination.");
        CheckAncestors(full);
        return full;
    }

    internal static (string Manufacturer, string Model) ReadComputerModel()
    {
        if (!OperatingSystem.IsWindows()) return ("UnknownManufacturer", "UnknownModel");
        // Choosing the view by OS bitness lets a 32-bit process read the 64-bit hive.
        var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var key = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false);
        // A missing key or a non-string value falls back to a placeholder name.
        string manufacturer = key?.GetValue("SystemManufacturer") as string ?? "UnknownManufacturer";
        string model = key?.GetValue("SystemProductName") as string ?? "UnknownModel";
        return (manufacturer, model);
    }

    /// <summary>
    /// Reads the stream to its end but reports only the first 300 lines, then one notice if more
    /// were dropped.
    /// </summary>
    private static async Task DrainOutputAsync(StreamReader reader, IProgress<string> progress)
    {
        int lines = 0;
        while (await reader.ReadLineAsync() is { } line)
            if (++lines <= 300) progress.Report(line);
        if (lines > 300) progress.Report("Additional utility output omitted.");
    }

    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack; every
    /// directory, file and child is link-checked before use. More than 20,000 directories or
    /// 100,000 files stops it with IOException, and the 100,001st file throws because the check
    /// follows the add.
    /// </summary>
    internal static List<string> EnumerateBackupFiles(string directory, CancellationToken token)
    {
        const int maximumFiles = 100_000;
        var result = new List<string>();
        var pending = new Stack<string>();
        pending.Push(directory);
        int directories = 0;
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string current = pending.Pop();
            CheckAncestors(current);
            if (++directories > 20_000) throw new IOException("Directory inspection limit exceeded.");
            foreach (var path in Directory.EnumerateFiles(current))
            {
                token.ThrowIfCancellationRequested();
                CheckAncestors(path);
                result.Add(path);
                if (result.Count > maximumFiles) throw new IOException("Backup file limit exceeded.");
            }
            foreach (var child in Directory.EnumerateDirectories(current))
            {
                token.ThrowIfCancellationRequested();
                CheckAncestors(child);
                pending.Push(child);
            }
        }
        return result;
    }
}
