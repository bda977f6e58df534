/*
 * Read-only driver diagnostics. ScanAsync runs one Windows PowerShell CIM query for the signed
 * driver inventory and the devices whose configuration manager error code is not zero, and parses
 * its JSON into the report the driver window filters. DescribeError turns a Device Manager error
 * code into text. Nothing is installed or removed.
 */
using System.Text;
using System.Text.Json;

namespace ValsaNex.Services;

/// <summary>
/// Holds no state: each scan starts one PowerShell process, and its only output is the report that
/// ParseReport builds.
/// </summary>
public static class DriverManagementService
{
    /// <summary>
    /// The property names match the Drivers and ProblemDevices keys of the object the query builds.
    /// The lists are nullable so that a missing or null key comes through as null instead of
    /// failing deserialization.
    /// </summary>
    private sealed record ScanOutput(List<DriverInventoryItem>? Drivers, List<ProblemDeviceItem>? ProblemDevices);

    // Both lists are wrapped in @(...) so that one result still serializes as an array, and the
    // driver date is written as yyyy-MM-dd instead of a serialized DateTime.
    private const string Query =
        "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; " +
        "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
        "$d=@(Get-CimInstance Win32_PnPSignedDriver | Select-Object DeviceName,Manufacturer,DriverProviderName,DriverVersion," +
        "@{n='DriverDate';e={if($_.DriverDate){$_.DriverDate.ToString('yyyy-MM-dd')}}},InfName,DeviceClass,DeviceID,IsSigned,Signer); " +
        "$p=@(Get-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode<>0' | Select-Object Name,Manufacturer,PNPClass,DeviceID,Status,ConfigManagerErrorCode,HardwareID); " +
        "ConvertTo-Json -InputObject ([pscustomobject]@{Drivers=$d;ProblemDevices=$p}) -Depth 4 -Compress";

    /// <summary>
    /// Keyed by ConfigManagerErrorCode. Codes missing from the table, such as 2 or 99, are not
    /// errors here; DescribeError gives them a generic line that quotes the number.
    /// </summary>
    private static readonly Dictionary<int, string> Errors = new()
    {
        [1] = "This device is not configured correctly.",
        [3] = "The driver for this device might be corrupted, or the system may be low on memory.",
        [10] = "This device cannot start.",
        [12] = "This device cannot find enough free resources that it can use.",
        [14] = "This device cannot work properly until the computer is restarted.",
        [18] = "Reinstall the drivers for this device.",
        [19] = "Windows cannot start this device because its configuration information in the registry is incomplete or damaged.",
        [21] = "Windows is removing this device.",
        [22] = "This device is disabled.",
        [24] = "This device is not present, is not working properly, or does not have all its drivers installed.",
        [28] = "The drivers for this device are not installed.",
        [29] = "This device is disabled because the firmware of the device did not give it the required resources.",
        [31] = "This device is not working properly because Windows cannot load the drivers required for this device.",
        [32] = "A driver service for this device has been disabled.",
        [33] = "Windows cannot determine which resources are required for this device.",
        [34] = "Windows cannot determine the settings for this device.",
        [35] = "The computer's system firmware does not include enough information to configure and use this device.",
        [37] = "Windows cannot initialize the device driver for this hardware.",
        [38] = "Windows cannot load the device driver because a previous instance is still in memory.",
        [39] = "Windows cannot load the device driver for this hardware. The driver may be corrupted or missing.",
        [40] = "Windows cannot access this hardware because its service key information in the registry is missing or recorded incorrectly.",
        [41] = "Windows loaded the device driver for this hardware but cannot find the hardware device.",
        [42] = "Windows cannot load the device driver because there is a duplicate device already running in the system.",
        [43] = "Windows has stopped this device because it has reported problems.",
        [44] = "An application or service has shut down this hardware device.",
        [45] = "This hardware device is not connected to the computer.",
        [47] = "Windows cannot use this hardware device because it has been prepared for safe removal.",
        [48] = "The software for this device has been blocked from starting because it is known to have problems with Windows.",
        [49] = "Windows cannot start new hardware devices because the system hive is too large.",
        [52] = "Windows cannot verify the digital signature for the drivers required for this device.",
        [54] = "This device has failed and is undergoing a reset."
    };

    /// <summary>
    /// Null and 0 are handled before the table lookup. Traced: null gives "No error code
    /// reported.", 0 gives "This device is working properly.", 22 gives "This device is disabled."
    /// and 99 gives "Device Manager error code 99."
    /// </summary>
    public static string DescribeError(int? code) => code switch
    {
        null => "No error code reported.",
        0 => "This device is working properly.",
        _ => Errors.TryGetValue(code.Value, out var text) ? text : $"Device Manager error code {code}."
    };

    /// <summary>
    /// The token is passed to RunProcessAsync for the whole run. CapturedAtUtc is taken only after
    /// the query returns, so it marks when the scan finished, not when it started.
    /// </summary>
    public static async Task<DriverDiagnosticReport> ScanAsync(CancellationToken token)
    {
        // Resolves the Windows PowerShell executable path once, for both the existence check and
        // the launch.
        var powershell = WindowsRepairService.PowerShell();
        // Checking first means a missing PowerShell raises FileNotFoundException with a readable
        // message before any process is attempted.
        if (!File.Exists(powershell)) throw new FileNotFoundException("Windows PowerShell is unavailable.");
        // The whole script goes in as a single -Command argument. UTF-8 decoding matches the
        // [Console]::OutputEncoding the script sets, so non-ASCII device or vendor names arrive
        // intact.
        var (exitCode, output) = await WindowsRepairService.RunProcessAsync(powershell,
            new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", Query }, null, token, Encoding.UTF8);
        // With $ErrorActionPreference set to Stop, a failing CIM query ends the script. The
        // nonzero exit code and the trimmed captured output go into the exception text instead of
        // being parsed as JSON.
        if (exitCode != 0) throw new InvalidOperationException($"Driver query failed. Exit code: {exitCode}. {output.Trim()}");
        // Parsing is split out so the report can be built from fixed JSON and a fixed time without
        // running PowerShell.
        return ParseReport(output, DateTime.UtcNow);
    }

    /// <summary>
    /// Reads the query's JSON object; a missing or null list becomes an empty one, and output that
    /// is not the expected object throws.
    /// </summary>
    internal static DriverDiagnosticReport ParseReport(string json, DateTime capturedAtUtc)
    {
        // Case-insensitive matching lets the keys bind regardless of case. A JSON literal null
        // deserializes to null and is turned into InvalidDataException here.
        var scan = JsonSerializer.Deserialize<ScanOutput>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Driver query returned no data.");
        // Arguments go in record order: driver inventory, problem devices, capture time. An absent
        // list becomes empty, so the report never holds null lists.
        return new(scan.Drivers ?? new(), scan.ProblemDevices ?? new(), capturedAtUtc);
    }
}
