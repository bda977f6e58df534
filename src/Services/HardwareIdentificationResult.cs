namespace ValsaNex.Services
{
    /// <summary>
    /// Describes a parsed hardware identifier and its vendor information.
    /// </summary>
    public sealed record HardwareIdentificationResult(
        string OriginalIdentifier,
        string Bus,
        string VendorId,
        string DeviceId,
        string SubsystemId,
        string Revision,
        string Manufacturer,
        string SearchIdentifier,
        string Assessment);
}
