/*
 * Exercises the deployment, repository and acquisition services through their static entry points,
 * with every filesystem test working in its own temp folder that a finally block deletes.
 * Detection is fed plain tuples instead of live registry data, so the expected detail lines can be
 * pinned exactly, in order. Validation, install and extraction cases show each service refusing
 * input it cannot accept by throwing a specific exception type, and the message text is asserted
 * where it tells two refusals apart. Configuration cases read the generated XML element by element
 * rather than comparing whole documents.
 */
using System.Xml.Linq;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class Microsoft365Tests
{
    /// <summary>
    /// Returns a folder that already exists under the system temp path; the GUID in "N" format (32
    /// hex digits, no dashes) keeps tests from sharing a folder, and each caller owns deleting it.
    /// </summary>
    private static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "m365-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void DetectionListsEachRegistrationOnceAndIgnoresLeftovers()
    {
        // Two identical Click-to-Run tuples and one with an empty product go in, but only one
        // Click-to-Run line is expected, so Describe drops exact duplicates and entries without a
        // product; the 15.0 root has an empty path and yields no line either.
        OfficeDetectionResult found = Microsoft365DeploymentService.Describe(
            new[] { ("O365ProPlusRetail", "x64", "16.0.1"), ("O365ProPlusRetail", "x64", "16.0.1"), ("", "x86", "") },
            new[] { ("16.0", @"C:\Program Files\Microsoft Office\root\"), ("15.0", "") });

        Assert.True(found.Detected);
        // Assert.Equal compares sequences, so the order is fixed: Click-to-Run lines, then install
        // roots, then the summary line.
        Assert.Equal(new[]
        {
            "Click-to-Run: O365ProPlusRetail | x64 | 16.0.1",
            @"Office 16.0 install root: C:\Program Files\Microsoft Office\root\",
            "Office registration detected: YES"
        }, found.Details);

        // A whitespace-only install root counts as absent, just like an empty product, so nothing
        // is detected and only the NO summary remains.
        OfficeDetectionResult none = Microsoft365DeploymentService.Describe(new[] { ("", "x64", "") }, new[] { ("16.0", " ") });
        Assert.False(none.Detected);
        Assert.Equal(new[] { "Office registration detected: NO" }, none.Details);
    }

    [Fact]
    public async Task ValidationAndInstallRefuseASetupThatIsNotTheDeploymentTool()
    {
        string folder = TempFolder();
        try
        {
            string setup = Path.Combine(folder, "setup.exe");
            // The file is named setup.exe but holds plain text, so it gets past the name and
            // existence checks and reaches the identity check.
            File.WriteAllText(setup, "not the deployment tool");

            List<string> details = await Microsoft365DeploymentService.ValidateOdtAsync(setup);
            // details[^1] is the last line, where the verdict is expected; no PASSED line may
            // appear anywhere in the report.
            Assert.Equal("Office identity check: FAILED", details[^1]);
            Assert.DoesNotContain("Office identity check: PASSED", details);

            var messages = new List<string>();
            // InstallAsync applies the same identity check and refuses this setup; the progress
            // messages are collected but not asserted.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Microsoft365DeploymentService.InstallAsync(
                setup, "O365BusinessRetail", "64", "en-us", Array.Empty<string>(), new Progress<string>(messages.Add)));
            Assert.Contains("manual review", error.Message);

            File.WriteAllText(Path.Combine(folder, "other.exe"), "x");
            // A file that exists under another name, and a bare relative name, both throw
            // FileNotFoundException instead of producing a report.
            await Assert.ThrowsAsync<FileNotFoundException>(() => Microsoft365DeploymentService.ValidateOdtAsync(Path.Combine(folder, "other.exe")));
            await Assert.ThrowsAsync<FileNotFoundException>(() => Microsoft365DeploymentService.ValidateOdtAsync("setup.exe"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ConfigurationCarriesTheSelectionForOnlineAndRepositoryRuns()
    {
        // Online run with no repository and both flags false: Add carries the bitness but no
        // SourcePath, MatchOS gets an en-us Fallback, the excluded app is kept and AcceptEULA is
        // FALSE.
        XDocument online = Microsoft365DeploymentService.BuildConfiguration(
            "O365BusinessRetail", "64", "MatchOS", new[] { "Outlook" }, null, false, false);
        XElement add = online.Root!.Element("Add")!;
        Assert.Equal("64", add.Attribute("OfficeClientEdition")!.Value);
        Assert.Null(add.Attribute("SourcePath"));
        Assert.Equal("en-us", add.Element("Product")!.Element("Language")!.Attribute("Fallback")!.Value);
        Assert.Equal("Outlook", add.Element("Product")!.Element("ExcludeApp")!.Attribute("ID")!.Value);
        Assert.Equal("FALSE", online.Root.Element("Display")!.Attribute("AcceptEULA")!.Value);

        string repository = TempFolder();
        try
        {
            // With a repository and the first flag true, Access is passed but no ExcludeApp is
            // expected, and three language IDs come out in the asserted order even though MatchOS
            // was requested.
            XElement download = Microsoft365DeploymentService.BuildConfiguration(
                "O365ProPlusRetail", "32", "MatchOS", new[] { "Access" }, repository, true, true).Root!.Element("Add")!;
            Assert.Equal(repository, download.Attribute("SourcePath")!.Value);
            Assert.Equal(new[] { "en-us", "es-es", "en-gb" },
                download.Element("Product")!.Elements("Language").Select(x => x.Attribute("ID")!.Value));
            Assert.Empty(download.Element("Product")!.Elements("ExcludeApp"));

            // Same repository with the first flag false: the exclusion is kept and
            // AllowCdnFallback is TRUE.
            XElement install = Microsoft365DeploymentService.BuildConfiguration(
                "O365ProPlusRetail", "64", "es-es", new[] { "Access" }, repository, false, true).Root!.Element("Add")!;
            Assert.Equal("TRUE", install.Attribute("AllowCdnFallback")!.Value);
            Assert.Equal("Access", install.Element("Product")!.Element("ExcludeApp")!.Attribute("ID")!.Value);

            // A product ID outside the accepted set is refused.
            Assert.Throws<InvalidOperationException>(() => Microsoft365DeploymentService.BuildConfiguration(
                "O365HomePremRetail", "64", "en-us", Array.Empty<string>(), null, false, false));
            // CreateConfiguration refuses MatchOS as a language when the first flag is true, and
            // refuses the unknown code xx-yy even with both flags false.
            Assert.Throws<InvalidOperationException>(() => OfficeRepositoryService.CreateConfiguration(
                "O365ProPlusRetail", "64", repository, new[] { "MatchOS" }, true, false));
            Assert.Throws<InvalidOperationException>(() => OfficeRepositoryService.CreateConfiguration(
                "O365ProPlusRetail", "64", repository, new[] { "xx-yy" }, false, false));
        }
        finally
        {
            Directory.Delete(repository, true);
        }
    }

    [Fact]
    public void RepositoryInspectionListsOfficeDataAndRefusesUnsafePaths()
    {
        string repository = TempFolder();
        try
        {
            // An empty but existing folder is inspected without throwing; the missing data folder
            // is reported as a line.
            Assert.Contains("Office\\Data folder not detected.", OfficeRepositoryService.InspectRepository(repository));

            string data = Path.Combine(repository, "Office", "Data");
            Directory.CreateDirectory(Path.Combine(data, "16.0.1"));
            // 3 * 1048576 bytes is exactly 3 MiB, so the report line reads "v64.cab | 3.00 MiB"
            // with two decimals, and the 16.0.1 subfolder appears as its own Data folder line.
            File.WriteAllBytes(Path.Combine(data, "v64.cab"), new byte[3 * 1048576]);

            List<string> report = OfficeRepositoryService.InspectRepository(repository);
            Assert.Contains("Office data directory detected.", report);
            Assert.Contains("v64.cab | 3.00 MiB", report);
            Assert.Contains("Data folder: 16.0.1", report);

            // A relative path throws InvalidOperationException while an absolute but missing one
            // throws DirectoryNotFoundException, so the two cases stay distinguishable.
            Assert.Throws<InvalidOperationException>(() => OfficeRepositoryService.ValidateRepository("relative"));
            Assert.Throws<DirectoryNotFoundException>(() => OfficeRepositoryService.ValidateRepository(Path.Combine(repository, "missing")));
        }
        finally
        {
            Directory.Delete(repository, true);
        }
    }

    [Fact]
    public async Task ExtractionRefusesAPackageOutsideTheCacheLayout()
    {
        var progress = new Progress<string>(_ => { });
        // The package sits directly in the temp folder, outside CacheRoot, and no file is created,
        // so the package location check does not depend on the file existing; the error names the
        // package, not the target.
        string outside = Path.Combine(Path.GetTempPath(), "officedeploymenttool_1-2.exe");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => OfficeAcquisitionService.ExtractAsync(
            new OfficeAcquisitionResult(outside, Path.Combine(Path.GetTempPath(), "Extracted"), "AB"), progress, CancellationToken.None));
        Assert.Equal("Package is outside the ODT cache.", error.Message);

        // A package path inside the cache passes that check, but the extraction directory Other is
        // refused with its own message, so the target is validated separately from the package.
        string session = Path.Combine(OfficeAcquisitionService.CacheRoot, "session");
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => OfficeAcquisitionService.ExtractAsync(
            new OfficeAcquisitionResult(Path.Combine(session, "officedeploymenttool_1-2.exe"), Path.Combine(session, "Other"), "AB"), progress, CancellationToken.None));
        Assert.Equal("Unexpected extraction directory.", error.Message);
    }
}
