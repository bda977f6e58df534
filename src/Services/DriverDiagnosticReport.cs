/*
 * Bundles a driver inventory and problem-device list with a UTC capture time.
 */
using System.Runtime.CompilerServices;

namespace ValsaNex.Services;

public sealed record DriverDiagnosticReport(
    List<DriverInventoryItem> Drivers, List<ProblemDeviceItem> ProblemDevices, DateTime CapturedAtUtc);
