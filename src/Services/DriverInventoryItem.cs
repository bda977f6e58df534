/*
 * Holds one installed driver's reported details as settable nullable values, with SignatureStatus
 * turning the three-state IsSigned into text.
 */
namespace ValsaNex.Services;

public sealed class DriverInventoryItem
{
    public string? DeviceName { get; set; }
    public string? Manufacturer { get; set; }
    public string? DriverProviderName { get; set; }
    public string? DriverVersion { get; set; }
    public string? DriverDate { get; set; }
    public string? InfName { get; set; }
    public string? DeviceClass { get; set; }
    public string? DeviceID { get; set; }
    public bool? IsSigned { get; set; }
    public string? Signer { get; set; }
    /// <summary>
    /// A null IsSigned means no signature state was reported and shows as "Unknown".
    /// </summary>
    public string SignatureStatus => IsSigned == true
        ? "Reported signed" : IsSigned == false ? "Reported unsigned" : "Unknown";
}
