/*
 * Holds one malfunctioning device's reported details, with read-only properties that format its
 * identifiers and error code for display.
 */
namespace ValsaNex.Services;

public sealed class ProblemDeviceItem
{
    public string? Name { get; set; }
    public string? Manufacturer { get; set; }
    public string? PNPClass { get; set; }
    public string? DeviceID { get; set; }
    public string? Status { get; set; }
    public int? ConfigManagerErrorCode { get; set; }
    public string[]? HardwareID { get; set; }
    /// <summary>
    /// A null HardwareID yields an empty string; otherwise identifiers appear one per line.
    /// </summary>
    public string HardwareIdentifiers => string.Join(Environment.NewLine, HardwareID ?? Array.Empty<string>());
    public string ProblemDescription => DriverManagementService.DescribeError(ConfigManagerErrorCode);
}
