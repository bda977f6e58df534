/*
 * Checks whether a catalogue package is installed by listing its exact WinGet identifier. A row
 * for the package gives its installed version, and a filled Available column an update; WinGet's
 * "no package found" code means it is not installed, and any other answer leaves the status
 * unknown.
 */
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class SoftwareDetectionService
{
    public static async Task DetectAsync(SoftwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var (exitCode, output) = await WinGetResolverService.RunAsync(null,
            "list", "--id", package.PackageId, "--exact", "--source", "winget",
            "--disable-interactivity", "--accept-source-agreements");
        Apply(package, exitCode, output);
    }

    /// <summary>
    /// The list table reads Name, Id, Version, then Available only when some row has an update,
    /// and Source last; so a fifth column means the fourth is Available.
    /// </summary>
    public static void Apply(SoftwarePackage package, int exitCode, string output)
    {
        string[]? row = WinGetResolverService.ReadTable(output)
            .FirstOrDefault(r => r.Length >= 3 && string.Equals(r[1], package.PackageId, StringComparison.OrdinalIgnoreCase));

        if (row is not null)
        {
            package.InstalledVersion = row[2];
            package.InstallStatus = row.Length >= 5 && row[3].Length > 0
                ? SoftwareInstallStatus.UpdateAvailable
                : SoftwareInstallStatus.Installed;
            return;
        }

        package.InstalledVersion = "";
        package.InstallStatus = exitCode == WinGetResolverService.NoPackageFound
            ? SoftwareInstallStatus.Available
            : SoftwareInstallStatus.Unknown;
    }
}
