/*
 * A plain data record for one installed application: display details plus the registry hive, view,
 * product code and key path that locate its entry, with all strings defaulting to empty.
 */
using Microsoft.Win32;
using System.Windows;

namespace ValsaNex.Views;

public sealed class InstalledApplication
{
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string Location { get; set; } = "";
    public string Type { get; set; } = "";
    public string Scope { get; set; } = "";
    public RegistryHive Hive { get; set; }
    public RegistryView View { get; set; }
    public string ProductCode { get; set; } = "";
    public string RegistryKey { get; set; } = "";
}
