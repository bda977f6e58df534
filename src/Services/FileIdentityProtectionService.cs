/*
 * Records what one leftover candidate file is, so that a later step can tell whether it is still
 * the same file: its size, last write time, SHA-256 and Windows file index, read through one
 * handle that lets others read but not write. Capture and verification both pass the file through
 * LeftoverCleaningEligibilityService against the chosen installation folder first, so a file the
 * cleaning rules refuse never gets an identity. Verification rereads the file and names every
 * field that changed. Nothing is deleted or modified.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace ValsaNex.Services;

public sealed record FileIdentity(
    string Path,
    string InstallationDirectory,
    long Bytes,
    DateTime LastWriteTimeUtc,
    ulong FileId,
    string SHA256);

public sealed record FileIdentityVerification(bool Matches, string Assessment);

public static class FileIdentityProtectionService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint FileAttributes;
        public FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    public static async Task<FileIdentity> CaptureAsync(string path, string installationDirectory, CancellationToken token)
    {
        var eligibility = LeftoverCleaningEligibilityService.Evaluate(path, installationDirectory);
        if (!eligibility.EligibleForReview) throw new InvalidOperationException(eligibility.Reason);
        return await ReadAsync(eligibility.Path, installationDirectory, token);
    }

    public static async Task<FileIdentityVerification> VerifyAsync(FileIdentity identity, CancellationToken token)
    {
        var eligibility = LeftoverCleaningEligibilityService.Evaluate(identity.Path, identity.InstallationDirectory);
        if (!eligibility.EligibleForReview) return new FileIdentityVerification(false, eligibility.Reason);
        return Compare(identity, await ReadAsync(eligibility.Path, identity.InstallationDirectory, token));
    }

    internal static async Task<FileIdentity> ReadAsync(string path, string installationDirectory, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        long bytes = stream.Length;
        var lastWrite = File.GetLastWriteTimeUtc(path);
        ulong fileId = 0;
        // The file index exists only on Windows; elsewhere it stays 0 and the other fields decide.
        if (OperatingSystem.IsWindows())
        {
            if (!GetFileInformationByHandle(stream.SafeFileHandle, out var information))
                throw new IOException("File identity could not be read.");
            fileId = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
        }
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        return new FileIdentity(path, installationDirectory, bytes, lastWrite, fileId, hash);
    }

    internal static FileIdentityVerification Compare(FileIdentity captured, FileIdentity current)
    {
        var changes = new List<string>();
        if (!string.Equals(captured.Path, current.Path, StringComparison.OrdinalIgnoreCase)) changes.Add("path");
        if (captured.Bytes != current.Bytes) changes.Add("size");
        if (captured.LastWriteTimeUtc != current.LastWriteTimeUtc) changes.Add("last write time");
        if (captured.FileId != current.FileId) changes.Add("file ID");
        if (!string.Equals(captured.SHA256, current.SHA256, StringComparison.OrdinalIgnoreCase)) changes.Add("SHA-256");
        return changes.Count == 0
            ? new FileIdentityVerification(true, "File identity unchanged. Ownership not established.")
            : new FileIdentityVerification(false, "File changed since capture: " + string.Join(", ", changes) + ".");
    }
}
