/*
 * Tests driver backup verification against its manifest, Device Manager error descriptions and
 * parsing of the driver scan JSON. MakeBackup builds a backup in a fresh temp folder, with a
 * manifest made from the files just written and the running OS, so an untouched backup verifies.
 * Each verification test then alters or removes files to make the check fail, and deletes its
 * folder in a finally block. The parsing tests use fixed JSON and a fixed UTC instant, so no
 * system query runs.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class DriverTests
{
    /// <summary>
    /// Discards every progress message.
    /// </summary>
    private static readonly IProgress<string> Silent = new Progress<string>(_ => { });

    /// <summary>Writes the given files under Drivers and a manifest that records them.</summary>
    private static string MakeBackup(params (string Path, string Text)[] files)
    {
        // A new GUID per call keeps backups from different tests apart.
        string folder = Path.Combine(Path.GetTempPath(), "driver-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "Drivers"));
        var records = new List<DriverBackupFile>();
        foreach (var (relative, text) in files)
        {
            string path = Path.Combine(folder, "Drivers", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            // Each record holds the path relative to Drivers, the byte length and the uppercase
            // hex SHA-256 of the bytes as written.
            records.Add(new(relative, new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))));
        }
        // The OS description and architecture come from the running system, so both compatibility
        // checks pass. The file count and byte total come from the records.
        var manifest = new DriverBackupManifest("id", "UnknownManufacturer", "UnknownModel", RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(), DateTime.UtcNow, records.Count, 1, records.Sum(x => x.Bytes), records, "test");
        File.WriteAllText(Path.Combine(folder, "DriverBackupManifest.json"), JsonSerializer.Serialize(manifest));
        return folder;
    }

    [Fact]
    public async Task BackupVerifiesWhenFilesMatchAndFailsWhenChangedMissingOrUnlisted()
    {
        string inf = Path.Combine("net", "oem1.inf"), sys = Path.Combine("net", "oem1.sys");
        string folder = MakeBackup((inf, "[Version]"), (sys, "driver"), ("readme.txt", "notes"));
        try
        {
            var result = await DriverRecoveryService.VerifyBackupAsync(folder, Silent, CancellationToken.None);
            // The untouched backup passes all three checks, and only the .inf file appears in
            // InfFiles.
            Assert.True(result.IntegrityValid && result.ArchitectureMatches && result.WindowsVersionMatches);
            Assert.Equal(new[] { inf }, result.InfFiles);
            Assert.Equal(Path.Combine(folder, "Drivers"), result.DriversDirectory);

            // One changed file, one deleted file and one unlisted file give a count of one for
            // each in the IOException message.
            File.WriteAllText(Path.Combine(folder, "Drivers", sys), "replaced");
            File.Delete(Path.Combine(folder, "Drivers", "readme.txt"));
            File.WriteAllText(Path.Combine(folder, "Drivers", "extra.inf"), "[Version]");
            var error = await Assert.ThrowsAsync<IOException>(() => DriverRecoveryService.VerifyBackupAsync(folder, Silent, CancellationToken.None));
            Assert.Contains("Missing: 1, changed: 1, unlisted: 1", error.Message);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ManifestEntriesOutsideTheBackupOrMissingManifestsAreRefused()
    {
        // The manifest entry climbs out of Drivers with "..". The file lands in the backup folder
        // itself, so the finally block still removes it.
        string folder = MakeBackup((Path.Combine("..", "outside.inf"), "[Version]"));
        try
        {
            // An entry outside Drivers gives InvalidDataException. A missing manifest gives
            // FileNotFoundException, and a relative folder gives InvalidOperationException.
            await Assert.ThrowsAsync<InvalidDataException>(() => DriverRecoveryService.VerifyBackupAsync(folder, Silent, CancellationToken.None));
            File.Delete(Path.Combine(folder, "DriverBackupManifest.json"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => DriverRecoveryService.VerifyBackupAsync(folder, Silent, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => DriverRecoveryService.VerifyBackupAsync("relative", Silent, CancellationToken.None));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ErrorCodesAreDescribed()
    {
        // Code 28 and code 0 have their own sentences and null has its own text. An unlisted code
        // such as 99 falls back to a generic sentence that carries the number.
        Assert.Equal("The drivers for this device are not installed.", DriverManagementService.DescribeError(28));
        Assert.Equal("This device is working properly.", DriverManagementService.DescribeError(0));
        Assert.Equal("No error code reported.", DriverManagementService.DescribeError(null));
        Assert.Equal("Device Manager error code 99.", DriverManagementService.DescribeError(99));
    }

    [Fact]
    public void ScanOutputParsesIntoTheReport()
    {
        // The JSON holds one fully filled driver, one driver with only a name and a null IsSigned,
        // and one problem device with code 28 and two hardware IDs.
        const string cim = """
            {"Drivers":[{"DeviceName":"Intel(R) Ethernet","Manufacturer":"Intel","DriverProviderName":"Intel","DriverVersion":"12.19.2.45",
            "DriverDate":"2023-01-05","InfName":"oem12.inf","DeviceClass":"NET","DeviceID":"PCI\\VEN_8086&DEV_15B8","IsSigned":true,"Signer":"Microsoft Windows Hardware Compatibility Publisher"},
            {"DeviceName":"Legacy","IsSigned":null}],
            "ProblemDevices":[{"Name":"Unknown device","PNPClass":null,"DeviceID":"USB\\VID_0BDA&PID_8179\\1","Status":"Error","ConfigManagerErrorCode":28,
            "HardwareID":["USB\\VID_0BDA&PID_8179&REV_0000","USB\\VID_0BDA&PID_8179"]}]}
            """;
        var captured = new DateTime(2026, 12, 25, 0, 0, 0, DateTimeKind.Utc);
        var report = DriverManagementService.ParseReport(cim, captured);

        Assert.Equal(captured, report.CapturedAtUtc);
        // IsSigned true is reported as "Reported signed" and null as "Unknown".
        Assert.Equal(new[] { "Reported signed", "Unknown" }, report.Drivers.Select(x => x.SignatureStatus));
        Assert.Equal("oem12.inf", report.Drivers[0].InfName);
        var device = Assert.Single(report.ProblemDevices);
        Assert.Equal("The drivers for this device are not installed.", device.ProblemDescription);
        // The hardware ID array is joined with Environment.NewLine.
        Assert.Equal("USB\\VID_0BDA&PID_8179&REV_0000" + Environment.NewLine + "USB\\VID_0BDA&PID_8179", device.HardwareIdentifiers);

        // A null ProblemDevices gives an empty list. Text that is not JSON throws a JsonException
        // or a subclass of it.
        Assert.Empty(DriverManagementService.ParseReport("{\"Drivers\":[],\"ProblemDevices\":null}", captured).ProblemDevices);
        Assert.ThrowsAny<JsonException>(() => DriverManagementService.ParseReport("Get-CimInstance : Access denied", captured));
    }
}
