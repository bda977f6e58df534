/*
 * Computes and compares SHA-256 hashes of installer files and sorts installers by extension. Only
 * .exe and .msi, in any letter case, count as supported.
 */
using System.IO;
using System.Security.Cryptography;

namespace ValsaNex.Services;

public static class InstallerVerificationService
{
    public static async Task<string> CalculateSHA256Async(string filePath)
    {
    if (!File.Exists(filePath)) throw new FileNotFoundException("Installer file not found.", filePath);

    await using var stream = new FileStream(
        filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
    using var sha256 = SHA256.Create();
    byte[] hash = await sha256.ComputeHashAsync(stream);
    // Hex conversion gives 64 uppercase characters for the 32-byte hash.
    return Convert.ToHexString(hash);
}

    public static async Task<bool> VerifySHA256Async(string filePath, string expectedHash)
    {
        // A blank or wrong-length expected hash returns false without reading the file.
        if (string.IsNullOrWhiteSpace(expectedHash)) return false;
        var normalizedHash = expectedHash.Trim();
        if (normalizedHash.Length != 64) return false;
        var actualHash = await CalculateSHA256Async(filePath);
        return string.Equals(actualHash, normalizedHash, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetInstallerType(string filePath)
    {
        // For setup.Msi this gives MSI; a file with no extension gives an empty string.
        return Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant();
    }

    public static long GetInstallerSize(string filePath)
    {
        return new FileInfo(filePath).Length;
    }

    public static bool IsSupportedInstaller(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension == ".exe" || extension == ".msi";
    }
}
