/*
 * The technician toolbox's read-only diagnostics and Windows utilities. RunAsync maps a diagnostic
 * key to one system command and returns what it printed, adding the exit code when it is not
 * zero. OpenWindowsTool starts a management console, control panel item or settings page through
 * the shell without waiting for it.
 */
using System.Diagnostics;

namespace ValsaNex.Services;

public static class TechnicianDiagnosticsService
{
    internal static (string FileName, string[] Arguments) BuildDiagnostic(string operation) => operation switch
    {
        "SystemInfo" => (WindowsRepairService.SystemExecutable("systeminfo.exe"), Array.Empty<string>()),
        "WindowsVersion" => (WindowsRepairService.PowerShell(), new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
            "Get-CimInstance Win32_OperatingSystem | Format-List Caption,Version,BuildNumber,OSArchitecture,InstallDate,LastBootUpTime" }),
        "NetworkInfo" => (WindowsRepairService.SystemExecutable("ipconfig.exe"), new[] { "/all" }),
        "RoutingTable" => (WindowsRepairService.SystemExecutable("route.exe"), new[] { "print" }),
        "DiskInfo" => (WindowsRepairService.PowerShell(), new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
            "Get-CimInstance Win32_LogicalDisk | Format-Table DeviceID,DriveType,FileSystem,VolumeName,Size,FreeSpace -AutoSize | Out-String -Width 200" }),
        _ => throw new ArgumentException("Unsupported diagnostic operation: " + operation)
    };

    /// <summary>
    /// What the shell opens for each utility key: .msc and .cpl files resolve from the system
    /// directory, and Windows Security opens through its URI.
    /// </summary>
    internal static string WindowsToolTarget(string operation) => operation switch
    {
        "DeviceManager" => "devmgmt.msc",
        "TaskManager" => "taskmgr.exe",
        "DiskManagement" => "diskmgmt.msc",
        "EventViewer" => "eventvwr.msc",
        "Services" => "services.msc",
        "NetworkAdapters" => "ncpa.cpl",
        "WindowsSecurity" => "windowsdefender:",
        _ => throw new ArgumentException("Unsupported Windows tool: " + operation)
    };

    public static async Task<string> RunAsync(string operation)
    {
        var (fileName, arguments) = BuildDiagnostic(operation);
        var (exitCode, output) = await WindowsRepairService.RunProcessAsync(fileName, arguments, null, CancellationToken.None);
        return exitCode == 0 ? output : output + Environment.NewLine + "Exit code: " + exitCode;
    }

    public static void OpenWindowsTool(string operation)
    {
        using var process = Process.Start(new ProcessStartInfo { FileName = WindowsToolTarget(operation), UseShellExecute = true });
    }
}
