/*
 * An update offered for an installed package, pairing installed and available version strings;
 * IsSelected is a plain property that raises no change notification.
 */
using ValsaNex.Services;

namespace ValsaNex.Models;

public class SoftwareUpdate
{
    public bool IsSelected { get; set; }
    public string IconPath => SoftwareIconService.GetIconPath(PackageId);
    public string Name { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public string Source { get; set; } = "winget";
}
