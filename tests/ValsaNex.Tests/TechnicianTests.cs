/*
 * Drives the technician services through their static helpers: a live TCP probe against a loopback
 * listener, host and port validation, hardware report formatting, and the mapping from fixed keys
 * to commands or tool targets. Keys outside the known sets throw ArgumentException, which each
 * test asserts alongside the accepted cases.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class TechnicianTests
{
    [Fact]
    public async Task TcpTestReportsAnOpenPortThenAClosedOne()
    {
        // Port 0 lets the OS choose a free port, read back from LocalEndpoint, so the test never
        // collides with a port in use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();

        // The host is padded with spaces to show RunAsync trims it; after Stop the same port
        // refuses connections, so the second run is not Completed and its ExitCode is null.
        var open = await NetworkDiagnosticsService.RunAsync("TCP", " localhost ", port, CancellationToken.None);
        listener.Stop();
        var closed = await NetworkDiagnosticsService.RunAsync("TCP", "localhost", port, CancellationToken.None);

        Assert.True(open.Completed);
        Assert.Contains("open", open.Output);
        Assert.False(closed.Completed);
        Assert.Null(closed.ExitCode);
    }

    [Fact]
    public async Task TargetsArePassedOnlyAsValidHostsAndPorts()
    {
        Assert.True(NetworkDiagnosticsService.RequiresTarget("NAS"));
        Assert.False(NetworkDiagnosticsService.RequiresTarget("Routes"));
        Assert.Equal("nas-01.example.com", NetworkDiagnosticsService.ValidateHost(" nas-01.example.com "));
        Assert.Equal("fe80::1", NetworkDiagnosticsService.ValidateHost("fe80::1"));
        // Refused hosts: empty, a leading dash that would look like a switch such as the -n
        // BuildCommand puts first, an embedded space, an empty label, a label ending in a dash,
        // and a 64-character label, one past the DNS label limit of 63.
        foreach (var host in new[] { "", "-n", "bad host", "a..b", "end-.example", new string('a', 64) + ".com" })
            Assert.Throws<ArgumentException>(() => NetworkDiagnosticsService.ValidateHost(host));
        Assert.Equal(443, NetworkDiagnosticsService.ValidatePort("443"));
        // Accepted ports run from 1 to 65535; 0, 65536 and a service name are all refused.
        foreach (var port in new[] { "0", "65536", "https" })
            Assert.Throws<ArgumentException>(() => NetworkDiagnosticsService.ValidatePort(port));
        // RunAsync validates the host too, so -t is refused there as well.
        await Assert.ThrowsAsync<ArgumentException>(() => NetworkDiagnosticsService.RunAsync("Ping", "-t", "", CancellationToken.None));
        Assert.Equal("-n", NetworkDiagnosticsService.BuildCommand("Ping", "host").Arguments[0]);
    }

    [Fact]
    public async Task HardwareReportCountsSectionsAndWritesRecords()
    {
        // The lowercase key is accepted and normalised to the Id BatteryHealth; the section comes
        // back unsuccessful with null Data, and the report still carries its Assessment.
        var unavailable = await HardwareDiagnosticsService.ScanCategoryAsync("batteryhealth", CancellationToken.None);
        // Clone keeps the element usable once the parsed JsonDocument is gone; a null property
        // prints as Not reported and a bare string prints as-is under Record 2.
        var data = JsonDocument.Parse("[{\"Model\":\"Disk A\",\"Size\":null},\"bare\"]").RootElement.Clone();
        var report = new HardwareDiagnosticReport(DateTime.UtcNow, new List<HardwareDiagnosticSection>
        {
            new("Storage", "Physical Disk Inventory", true, data, "2 record(s) reported by Windows."),
            unavailable
        });

        string text = HardwareDiagnosticsService.CreateTextReport(report);

        Assert.Equal("BatteryHealth", unavailable.Id);
        Assert.False(unavailable.Successful);
        Assert.Null(unavailable.Data);
        // One successful and one failed section give counts (1, 1) and an incomplete report.
        Assert.Equal((1, 1, false), (report.SuccessfulSections, report.FailedSections, report.Complete));
        Assert.Contains("Size: Not reported", text);
        Assert.Contains("Record 2" + Environment.NewLine + "bare", text);
        Assert.Contains(unavailable.Assessment, text);
        await Assert.ThrowsAsync<ArgumentException>(() => HardwareDiagnosticsService.ScanCategoryAsync("Fans", CancellationToken.None));
    }

    [Fact]
    public void MaintenanceAndToolKeysMapToFixedCommands()
    {
        // DiskScan maps to chkdsk.exe with /scan second; BatteryReport puts the given output path
        // third and refuses a blank one, while unknown keys such as Format, Regedit or Shell
        // throw.
        var (chkdsk, scan) = WindowsRepairService.BuildCommand("DiskScan", null);
        Assert.Equal("chkdsk.exe", Path.GetFileName(chkdsk));
        Assert.Equal("/scan", scan[1]);
        Assert.Equal("C:\\Report.html", WindowsRepairService.BuildCommand("BatteryReport", "C:\\Report.html").Arguments[2]);
        Assert.Throws<ArgumentException>(() => WindowsRepairService.BuildCommand("BatteryReport", " "));
        Assert.Throws<ArgumentException>(() => WindowsRepairService.BuildCommand("Format", null));
        Assert.Equal("diskmgmt.msc", TechnicianDiagnosticsService.WindowsToolTarget("DiskManagement"));
        Assert.Throws<ArgumentException>(() => TechnicianDiagnosticsService.WindowsToolTarget("Regedit"));
        Assert.Throws<ArgumentException>(() => TechnicianDiagnosticsService.BuildDiagnostic("Shell"));
    }
}
