/*
 * Tests the parsing of WinGet output for updates and installed packages, the refusal of packages
 * outside the catalogue, exit-code classification, message formatting and the technical log. The
 * parsing tests feed captured command text and an exit code straight into static parsers, so no
 * WinGet process runs. The refusal and log tests write to the history and log stores and look for
 * their own entries by unique names. The formatting test changes the shared LanguageService
 * language and restores English afterwards.
 */
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class CatalogueTests
{
    /// <summary>
    /// The sample opens with spinner characters separated by carriage returns before the header. It
    /// holds two tables: the usual list ending in a count line, and a second list of packages that
    /// need explicit targeting.
    /// </summary>
    private const string UpgradeOutput =
        "   - \r   \\ \rName               Id                  Version      Available    Source\n" +
        "---------------------------------------------------------------------------\n" +
        "Chrome             Google.Chrome       120.0.1      121.0.2      winget\n" +
        "Some Other Tool    Vendor.OtherTool    1.0          2.0          winget\n" +
        "2 upgrades available.\n" +
        "\n" +
        "The following packages have an upgrade available, but require explicit targeting for upgrade:\n" +
        "Name     Id              Version  Available  Source\n" +
        "---------------------------------------------------\n" +
        "PuTTY    PuTTY.PuTTY     0.79     0.81       winget\n";

    [Fact]
    public void UpdateScanKeepsCatalogueUpdatesFromEveryTableUnderTheirCatalogueNames()
    {
        // The first row should come back under its catalogue name with both versions. The row
        // whose id is not in the catalogue should be dropped, and the row from the second table
        // kept.
        List<SoftwareUpdate> updates = SoftwareUpdateService.ParseUpdates(0, UpgradeOutput);

        Assert.Equal(new[] { "Google Chrome", "PuTTY" }, updates.Select(u => u.Name));
        Assert.Equal(("120.0.1", "121.0.2"), (updates[0].InstalledVersion, updates[0].AvailableVersion));
        Assert.Equal("0.81", updates[1].AvailableVersion);
    }

    [Fact]
    public void UpdateScanFailsOnlyWhenWinGetFailsWithNothingToRead()
    {
        // With the exit code paired with the "No installed package" message, the parser returns an
        // empty list instead of throwing.
        Assert.Empty(SoftwareUpdateService.ParseUpdates(unchecked((int)0x8A150014), "No installed package found matching input criteria."));
        // Splitting at the blank line leaves only the second table, and its one row is still read
        // even with exit code -1.
        Assert.Single(SoftwareUpdateService.ParseUpdates(-1, UpgradeOutput.Split("\n\n")[1]));
        // Exit code -1 with nothing readable throws, and the message shows the code as eight hex
        // digits: -1 becomes 0xFFFFFFFF.
        var error = Assert.Throws<InvalidOperationException>(() => SoftwareUpdateService.ParseUpdates(-1, "Failed when searching source: winget"));
        Assert.Equal("WinGet error: 0xFFFFFFFF", error.Message);
    }

    [Fact]
    public async Task UpgradeAndInstallRefuseAPackageOutsideTheCatalogueAndHistoryRecordsTheFailure()
    {
        var progress = new Progress<string>();
        // This pairs a catalogue id written in lower case with a name outside the catalogue, and
        // expects the upgrade to be refused.
        var update = new SoftwareUpdate { Name = "Outside", PackageId = "google.chrome" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => SoftwareUpdateService.UpgradeAsync(update, progress));

        // The unique name lets Assert.Single find this run's history entry among entries from
        // earlier runs.
        string name = "Outside " + Guid.NewGuid().ToString("N");
        var package = new SoftwarePackage { Name = name, PackageId = "Vendor.OtherTool" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstallationService.InstallAsync(package, progress));

        OperationHistoryEntry entry = Assert.Single(OperationHistoryRepository.Load(), e => e.Name == name);
        // The refused install is recorded as an Installation with status Failed and no exit code.
        Assert.Equal(("Installation", "Failed", (int?)null), (entry.OperationType, entry.Status, entry.ExitCode));
    }

    [Fact]
    public void DetectionReadsTheListRowOrTheNoPackageCode()
    {
        const string header = "Name           Id             Version  Available  Source\n--------------------------------------------------------\n";
        var chrome = new SoftwarePackage { PackageId = "Google.Chrome" };

        // With exit code 0, a table with an Available column means an update is available, and the
        // installed version is kept.
        SoftwareDetectionService.Apply(chrome, 0, header + "Google Chrome  Google.Chrome  120.0.1  121.0.2    winget\n");
        Assert.Equal((SoftwareInstallStatus.UpdateAvailable, "120.0.1"), (chrome.InstallStatus, chrome.InstalledVersion));

        SoftwareDetectionService.Apply(chrome, 0,
            "Name           Id             Version  Source\n---------------------------------------------\n" +
            "Google Chrome  Google.Chrome  121.0.2  winget\n");
        // Without an Available column, the same row means Installed at the listed version.
        Assert.Equal((SoftwareInstallStatus.Installed, "121.0.2"), (chrome.InstallStatus, chrome.InstalledVersion));

        // The no-package exit code clears the installed version to "" and marks the package
        // Available.
        SoftwareDetectionService.Apply(chrome, unchecked((int)0x8A150014), "No installed package found matching input criteria.");
        Assert.Equal((SoftwareInstallStatus.Available, ""), (chrome.InstallStatus, chrome.InstalledVersion));

        // A nonzero exit whose only row belongs to another id leaves the status Unknown.
        SoftwareDetectionService.Apply(chrome, -1, header + "Firefox        Mozilla.Firefox  1.0  2.0  winget\n");
        Assert.Equal(SoftwareInstallStatus.Unknown, chrome.InstallStatus);
    }

    [Fact]
    public void ExitCodesAreClassifiedAndReportedAsTheHistoryNamesThem()
    {
        // Codes 0 and 3010 count as installed, the next two codes as skipped, and 1602 as failed.
        Assert.Equal(InstallationOutcome.Installed, SmartLoggerService.Classify(0));
        Assert.Equal(InstallationOutcome.Installed, SmartLoggerService.Classify(3010));
        Assert.Equal(InstallationOutcome.Skipped, SmartLoggerService.Classify(unchecked((int)0x8A150061)));
        Assert.Equal(InstallationOutcome.Skipped, SmartLoggerService.Classify(unchecked((int)0x8A15002B)));
        Assert.Equal(InstallationOutcome.Failed, SmartLoggerService.Classify(1602));

        // 1641 gives the restart wording, and -1 is again printed as 0xFFFFFFFF.
        Assert.Equal("Brave installed. A restart is required.", SmartLoggerService.Result("Brave", 1641));
        Assert.Equal("Brave could not be installed (0xFFFFFFFF).", SmartLoggerService.Result("Brave", -1));
        Assert.Equal("Installed: 2 | Skipped: 1 | Failed: 0", SmartLoggerService.Summary(2, 1, 0));
    }

    [Fact]
    public void WinGetLinesAreShortenedAndTranslatedAfterTheSpinner()
    {
        try
        {
            // The language is a shared static, so the finally block puts English back for the
            // other tests.
            LanguageService.CurrentLanguage = "es";
            // Text up to the last carriage return is dropped before the line is matched. A line
            // with no known pattern is only trimmed.
            Assert.Equal("Paquete encontrado: Brave [Brave.Brave] Version 1.2", SmartLoggerService.FormatMessage("  - \r  \\ \rFound Brave [Brave.Brave] Version 1.2"));
            Assert.Equal("Ya está instalado.", SmartLoggerService.FormatMessage("Found an existing package already installed. Trying to upgrade..."));
            Assert.Equal("Some other line", SmartLoggerService.FormatMessage(" Some other line "));
        }
        finally
        {
            LanguageService.CurrentLanguage = "en";
        }
    }

    [Fact]
    public void TechnicalLogAppendsTimestampedLinesToTheDailyFile()
    {
        string message = "[TEST] " + Guid.NewGuid().ToString("N");
        TechnicalLogService.Write(message);

        // The unique message finds this run's line. Each line starts with a bracketed yyyy-MM-dd
        // HH:mm:ss stamp.
        string line = Assert.Single(File.ReadAllLines(TechnicalLogService.LogFile), l => l.EndsWith(message));
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] ", line);
        Assert.StartsWith(ApplicationStorageService.LogsDirectory, TechnicalLogService.LogFile);
    }
}
