/*
 * Finds the WinGet updates offered for packages of the built-in catalogue and upgrades one of them.
 * Updates for software outside the catalogue are left out, and an upgrade is refused for any
 * identifier the catalogue does not hold, as installs are.
 */
using ValsaNex.Models;
using ValsaNex.Repositories;

namespace ValsaNex.Services;

public static class SoftwareUpdateService
{
    public static async Task<List<SoftwareUpdate>> ScanAsync()
    {
        var (exitCode, output) = await WinGetResolverService.RunAsync(null,
            "upgrade", "--source", "winget", "--disable-interactivity", "--accept-source-agreements");
        return ParseUpdates(exitCode, output);
    }

    /// <summary>
    /// Reads the Name, Id, Version and Available columns and names each update as the catalogue
    /// does. A failing exit code with no table to read is an error.
    /// </summary>
    public static List<SoftwareUpdate> ParseUpdates(int exitCode, string output)
    {
        var catalogue = SoftwareRepository.GetPackages();
        var updates = WinGetResolverService.ReadTable(output)
            .Where(row => row.Length >= 4 && row[3].Length > 0)
            .Select(row => (Row: row, Package: catalogue.FirstOrDefault(p => string.Equals(p.PackageId, row[1], StringComparison.OrdinalIgnoreCase))))
            .Where(match => match.Package is not null)
            .Select(match => new SoftwareUpdate
            {
                Name = match.Package!.Name,
                PackageId = match.Package.PackageId,
                InstalledVersion = match.Row[2],
                AvailableVersion = match.Row[3]
            })
            .ToList();

        if (updates.Count == 0 && exitCode != 0 && exitCode != WinGetResolverService.NoPackageFound)
            throw new InvalidOperationException($"WinGet error: 0x{(uint)exitCode:X8}");
        return updates;
    }

    public static async Task<int> UpgradeAsync(SoftwareUpdate package, IProgress<string> progress)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(progress);
        if (!SoftwareRepository.GetPackages().Any(p => string.Equals(p.PackageId, package.PackageId, StringComparison.Ordinal)))
            throw new InvalidOperationException("Package is not in the approved TSI PRO catalogue.");

        progress.Report(package.Name);
        var (exitCode, _) = await WinGetResolverService.RunAsync(progress,
            "upgrade", "--id", package.PackageId, "--exact", "--source", "winget", "--silent", "--disable-interactivity");
        return exitCode;
    }
}
