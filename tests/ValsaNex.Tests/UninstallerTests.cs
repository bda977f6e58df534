/*
 * Exercises the uninstaller's recovery side: registry backups, quarantined leftover copies, file
 * identity checks, cleaning eligibility and the batch queue. Backups and quarantine entries are
 * written by hand under the services' real roots, each as a GUID-named folder holding a payload
 * plus a record.json with its SHA-256 and length, and removed in finally blocks. Tests then alter
 * the payload or the record to show that verification compares the stored hash and size with the
 * file, and that export refuses anything that no longer verifies. Path rules are probed with
 * inputs that each break one rule, asserting the exact reason text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class UninstallerTests
{
    /// <summary>Writes a registry export and its record the way CreateBackupAsync leaves them.</summary>
    private static string MakeRegistryBackup()
    {
        string id = Guid.NewGuid().ToString("N");
        string folder = Path.Combine(RegistryBackupService.BackupRoot, id);
        Directory.CreateDirectory(folder);
        // The export is UTF-16 LE with its byte-order mark, as .reg exports are; the recorded hash
        // and length cover these exact bytes, BOM included, so any later edit of the file breaks
        // the match.
        byte[] export = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(
            "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\SOFTWARE\\Pub\\App]\r\n\"Path\"=\"C:\\\\App\"\r\n")).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "registry-backup.reg"), export);
        // The record's hive, view and key must describe the application's own key; export checks
        // them again, as the invalid-record test shows.
        var record = new RegistryBackupRecord(id, "App", "HKCU", "Registry64", @"SOFTWARE\Pub\App", "registry-backup.reg",
            Convert.ToHexString(SHA256.HashData(export)), export.Length, DateTime.UtcNow, Environment.MachineName, "Backup created - ownership unverified");
        File.WriteAllText(Path.Combine(folder, "record.json"), JsonSerializer.Serialize(record));
        return id;
    }

    [Fact]
    public async Task RegistryBackupIsListedVerifiedAndExportedAsReviewTextUntilItChanges()
    {
        string id = MakeRegistryBackup();
        string folder = Path.Combine(RegistryBackupService.BackupRoot, id);
        try
        {
            // LoadInventory scans all of BackupRoot, so the record is located by its id among any
            // other backups present.
            Assert.Contains(RegistryBackupInventoryService.LoadInventory().Records, record => record.Id == id);
            Assert.True((await RegistryBackupInventoryService.VerifyAsync(id, CancellationToken.None)).IntegrityValid);

            string exported = await RegistryRecoveryExportService.ExportAsync(id, CancellationToken.None);
            string[] lines = File.ReadAllLines(exported);
            // The export is a readable text report: a heading line, the full key path, and the
            // original .reg lines including the key header.
            Assert.StartsWith("ZENVALOR REGISTRY BACKUP", lines[0]);
            Assert.Contains(@"Registry key: HKCU\SOFTWARE\Pub\App", lines);
            Assert.Contains("[HKEY_CURRENT_USER\\SOFTWARE\\Pub\\App]", lines);
            File.Delete(exported);

            // Same size, one changed character: the hash no longer matches the record.
            string backup = Path.Combine(folder, "registry-backup.reg");
            byte[] bytes = File.ReadAllBytes(backup);
            // In UTF-16 LE the text ends with CR, 0, LF, 0, so bytes[^4] is the low byte of the
            // final carriage return; replacing it keeps the length and changes the hash.
            bytes[^4] = (byte)'X';
            File.WriteAllBytes(backup, bytes);
            var verification = await RegistryBackupInventoryService.VerifyAsync(id, CancellationToken.None);
            Assert.False(verification.IntegrityValid);
            // Export verifies before writing and throws IOException for a backup that fails
            // verification.
            await Assert.ThrowsAsync<IOException>(() => RegistryRecoveryExportService.ExportAsync(id, CancellationToken.None));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task RegistryExportRefusesUnknownIdentifiersAndInvalidRecords()
    {
        // An identifier of .. is refused with InvalidOperationException, which keeps it apart from
        // the IOException thrown for a bad record.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RegistryRecoveryExportService.ExportAsync("..", CancellationToken.None));
        string id = MakeRegistryBackup();
        string folder = Path.Combine(RegistryBackupService.BackupRoot, id);
        try
        {
            string json = File.ReadAllText(Path.Combine(folder, "record.json"));
            // Serialized JSON escapes each backslash, hence the doubled ones in the search text;
            // moving the key under SYSTEM makes the record invalid, so export throws and the
            // inventory lists a warning starting with the id.
            File.WriteAllText(Path.Combine(folder, "record.json"), json.Replace(@"SOFTWARE\\Pub\\App", @"SYSTEM\\Pub\\App"));
            await Assert.ThrowsAsync<IOException>(() => RegistryRecoveryExportService.ExportAsync(id, CancellationToken.None));
            Assert.Contains(RegistryBackupInventoryService.LoadInventory().Warnings, warning => warning.StartsWith(id));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// For App by publisher Pub the accepted shape is SOFTWARE\Pub\App; the cases are a Policies
    /// path, one level deeper, a different last segment and a different publisher segment.
    /// </summary>
    [Theory]
    [InlineData(@"SOFTWARE\Policies\App", "Protected or unsupported registry key.")]
    [InlineData(@"SOFTWARE\Pub\App\Extra", "Only individual application software keys are supported.")]
    [InlineData(@"SOFTWARE\Pub\Other", "Registry key does not match the application name.")]
    [InlineData(@"SOFTWARE\Vendor\App", "Registry publisher does not match.")]
    public async Task RegistryBackupRefusesKeysOtherThanTheApplicationsOwn(string key, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RegistryBackupService.CreateBackupAsync("App", "Pub", RegistryHive.CurrentUser, RegistryView.Registry64, key, CancellationToken.None));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task QuarantinedCopyIsListedAndVerifiedUntilItsPayloadChanges()
    {
        string id = Guid.NewGuid().ToString("N");
        string folder = Path.Combine(LeftoverQuarantineService.QuarantineRoot, id);
        // This folder gets a record.json of {}, so the inventory must list the valid entry and
        // report this one as a warning that starts with its folder path.
        string broken = Path.Combine(LeftoverQuarantineService.QuarantineRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(broken);
        try
        {
            byte[] payload = Encoding.UTF8.GetBytes("log line");
            File.WriteAllBytes(Path.Combine(folder, "recovery.bin"), payload);
            var record = new QuarantineRecord { Id = id, ApplicationName = "App", OriginalPath = @"C:\Program Files\App\app.log", StoredFile = "recovery.bin", SHA256 = Convert.ToHexString(SHA256.HashData(payload)), Bytes = payload.Length, CreatedAt = DateTime.UtcNow };
            File.WriteAllText(Path.Combine(folder, "record.json"), JsonSerializer.Serialize(record));
            File.WriteAllText(Path.Combine(broken, "record.json"), "{}");

            var inventory = QuarantineRecoveryService.LoadInventory();
            Assert.Contains(inventory.Records, item => item.Id == id);
            Assert.Contains(inventory.Warnings, warning => warning.StartsWith(broken));
            // VerifyAsync returns true while the stored payload's hash still matches the record.
            Assert.True(await QuarantineRecoveryService.VerifyAsync(id, CancellationToken.None));

            // "log lin!" keeps the 8-byte length, so verification returns false; "short" is 5
            // bytes and throws IOException instead, so a size mismatch is an error rather than a
            // plain mismatch.
            File.WriteAllText(Path.Combine(folder, "recovery.bin"), "log lin!");
            Assert.False(await QuarantineRecoveryService.VerifyAsync(id, CancellationToken.None));
            File.WriteAllText(Path.Combine(folder, "recovery.bin"), "short");
            await Assert.ThrowsAsync<IOException>(() => QuarantineRecoveryService.VerifyAsync(id, CancellationToken.None));
        }
        finally { Directory.Delete(folder, true); Directory.Delete(broken, true); }
    }

    /// <summary>
    /// Each candidate is checked against the folder /opt/app and breaks a different rule; the last
    /// one is well formed and is refused on location alone.
    /// </summary>
    [Theory]
    [InlineData("logs/app.log", "A standard local absolute path is required.")]
    [InlineData("/opt/app/app.log:hidden", "Alternate data streams are not supported.")]
    [InlineData("/opt/app/../app.log", "Unsafe path component.")]
    [InlineData("/opt/app/app.log", "Installation directory is outside supported Program Files locations.")]
    public void CleaningEligibilityRefusesUnsafePathsAndFoldersOutsideProgramFiles(string candidate, string reason)
    {
        var result = LeftoverCleaningEligibilityService.Evaluate(candidate, "/opt/app");
        Assert.False(result.EligibleForReview);
        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public async Task FileIdentityMatchesUntilTheFileChangesAndIsRefusedOutsideTheCleaningRules()
    {
        string folder = Path.Combine(Path.GetTempPath(), "identity-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(folder, "app.log");
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(file, "first");
            // ReadAsync captures identity without the cleaning rules; two reads of an unchanged
            // file compare equal.
            var captured = await FileIdentityProtectionService.ReadAsync(file, folder, CancellationToken.None);
            Assert.True(FileIdentityProtectionService.Compare(captured, await FileIdentityProtectionService.ReadAsync(file, folder, CancellationToken.None)).Matches);

            File.WriteAllText(file, "second");
            // Going from "first" to "second" changes the length from 5 to 6 bytes and the content,
            // so the assessment names both size and SHA-256.
            var changed = FileIdentityProtectionService.Compare(captured, await FileIdentityProtectionService.ReadAsync(file, folder, CancellationToken.None));
            Assert.False(changed.Matches);
            Assert.Contains("size", changed.Assessment);
            Assert.Contains("SHA-256", changed.Assessment);

            // The eligibility rules accept only files inside an installation folder under Program Files.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => FileIdentityProtectionService.CaptureAsync(file, folder, CancellationToken.None));
            // CaptureAsync applies the eligibility rules, and its message is exactly the Reason
            // Evaluate gives for the same file and folder, since a temp folder is not under
            // Program Files.
            Assert.Equal(LeftoverCleaningEligibilityService.Evaluate(file, folder).Reason, refused.Message);
            // VerifyAsync reads the file again, which now holds "second", so the earlier capture
            // no longer matches.
            Assert.False((await FileIdentityProtectionService.VerifyAsync(captured, CancellationToken.None)).Matches);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void BatchQueueRefusesEmptyOversizedAndDuplicateSelections()
    {
        // Candidates differ only in product code and the uninstall key built from it.
        static BatchUninstallCandidate Candidate(string code) =>
            new("App", "Pub", "1.0", code, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code);
        // An empty queue and one entry past MaximumQueueSize are refused outright.
        Assert.Throws<InvalidOperationException>(() => BatchUninstallerService.PrepareQueue([], CancellationToken.None));
        var many = Enumerable.Range(0, BatchUninstallerService.MaximumQueueSize + 1).Select(_ => Candidate(Guid.NewGuid().ToString("B")));
        Assert.Throws<InvalidOperationException>(() => BatchUninstallerService.PrepareQueue(many, CancellationToken.None));

        string code = Guid.NewGuid().ToString("B").ToUpperInvariant();
        // The same code in upper and lower case counts as a duplicate, so the comparison ignores
        // case; both entries are marked not ready instead of one being dropped.
        var review = BatchUninstallerService.PrepareQueue([Candidate(code), Candidate(code.ToLowerInvariant())], CancellationToken.None);
        Assert.All(review, item => Assert.False(item.ReadyForReview));
        Assert.All(review, item => Assert.Equal("Duplicate product identity in queue.", item.Assessment));
    }
}
