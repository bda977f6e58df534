/*
 * Detects Office registrations, validates an extracted Office Deployment Tool setup.exe and runs it
 * with a configuration built from the technician's selection. DetectOffice reads the Click-to-Run
 * configuration and the per-version install roots from both registry views; Describe turns those
 * values into the report lines. ValidateOdtAsync checks the file's name, version identity and
 * Microsoft signature and reports "Office identity check: PASSED" only when all of them hold.
 * InstallAsync holds the setup file open, validates it, refuses an install while Office is
 * registered, writes the configuration under the deployment folder and runs /configure (elevated)
 * or /download, returning the tool's exit code.
 */
namespace ValsaNex.Services;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

/// <summary>
/// Detected is true when any Click-to-Run product or install root was found. Details lists each
/// registration once and ends with the detection line.
/// </summary>
public sealed record OfficeDetectionResult(
    bool Detected,
    List<string> Details);

public static class Microsoft365DeploymentService
{
    internal const string IdentityPassed = "Office identity check: PASSED";

    private const string ClickToRunKey =
        @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";

    private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0" };

    public static OfficeDetectionResult DetectOffice()
    {
        var clickToRun = new List<(string Products, string Platform, string Version)>();
        var installRoots = new List<(string Version, string Path)>();

        // On a 32-bit Windows both views open the same keys; Describe drops the repeated lines.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            using (RegistryKey? configuration = baseKey.OpenSubKey(ClickToRunKey))
            {
                if (configuration is not null)
                {
                    clickToRun.Add((
                        BatchUninstallerService.ReadText(configuration, "ProductReleaseIds"),
                        BatchUninstallerService.ReadText(configuration, "Platform"),
                        BatchUninstallerService.ReadText(configuration, "VersionToReport")));
                }
            }

            foreach (string version in OfficeVersions)
            {
                using RegistryKey? root = baseKey.OpenSubKey(
                    $@"SOFTWARE\Microsoft\Office\{version}\Common\InstallRoot");

                if (root is not null)
                    installRoots.Add((version, BatchUninstallerService.ReadText(root, "Path")));
            }
        }

        return Describe(clickToRun, installRoots);
    }

    /// <summary>
    /// A Click-to-Run configuration without product IDs and an install root without a path are
    /// leftovers of a removed Office and do not count as a registration.
    /// </summary>
    internal static OfficeDetectionResult Describe(
        IEnumerable<(string Products, string Platform, string Version)> clickToRun,
        IEnumerable<(string Version, string Path)> installRoots)
    {
        List<string> details = clickToRun
            .Where(x => !string.IsNullOrWhiteSpace(x.Products))
            .Select(x => $"Click-to-Run: {x.Products} | {x.Platform} | {x.Version}")
            .Concat(installRoots
                .Where(x => !string.IsNullOrWhiteSpace(x.Path))
                .Select(x => $"Office {x.Version} install root: {x.Path}"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        bool detected = details.Count > 0;
        details.Add("Office registration detected: " + (detected ? "YES" : "NO"));
        return new OfficeDetectionResult(detected, details);
    }

    public static List<string> InspectOfficeDetails() => DetectOffice().Details;

    public static async Task<List<string>> ValidateOdtAsync(string setupPath)
    {
        if (!Path.IsPathFullyQualified(setupPath) ||
            !string.Equals(Path.GetFileName(setupPath), "setup.exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(setupPath))
        {
            throw new FileNotFoundException("Office Deployment Tool setup.exe not found.");
        }

        string full = Path.GetFullPath(setupPath);

        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Filesystem links are not supported.");

        FileVersionInfo info = FileVersionInfo.GetVersionInfo(full);

        var details = new List<string>
        {
            "ODT setup: " + full,
            "Company: " + info.CompanyName,
            "Product: " + info.ProductName,
            "File version: " + info.FileVersion
        };

        // The version identity is read first, so a file that is not the deployment tool fails
        // without starting the signature check.
        if (info.CompanyName != "Microsoft Corporation" ||
            info.ProductName?.Contains("Office", StringComparison.OrdinalIgnoreCase) != true)
        {
            details.Add("Office identity check: FAILED");
            return details;
        }

        try
        {
            await OfficeAcquisitionService.VerifySignatureAsync(full, CancellationToken.None);
            details.Add("Microsoft signature: VALID");
            details.Add(IdentityPassed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException)
        {
            details.Add("Microsoft signature: " + ex.Message);
            details.Add("Office identity check: FAILED");
        }

        return details;
    }

    /// <summary>
    /// Without a location this is the online install layout that the window's generator writes.
    /// With a location the repository layout comes from OfficeRepositoryService, and a download
    /// for MatchOS lists the same fixed languages as the repository generator. Exclusions apply to
    /// installs only.
    /// </summary>
    internal static XDocument BuildConfiguration(
        string product,
        string architecture,
        string language,
        IEnumerable<string> exclusions,
        string? location,
        bool downloadOnly,
        bool allowCdnFallback)
    {
        XDocument document;

        if (location is null)
        {
            OfficeRepositoryService.CheckSelection(product, architecture);

            var languageElement = new XElement("Language", new XAttribute("ID", language));

            if (language == "MatchOS")
                languageElement.Add(new XAttribute("Fallback", "en-us"));

            document = OfficeRepositoryService.CreateDocument(
                new XElement(
                    "Add",
                    new XAttribute("OfficeClientEdition", architecture),
                    new XAttribute("Channel", "Current"),
                    new XElement("Product", new XAttribute("ID", product), languageElement)));
        }
        else
        {
            string[] languages = downloadOnly && language == "MatchOS"
                ? new[] { "en-us", "es-es", "en-gb" }
                : new[] { language };

            document = OfficeRepositoryService.CreateConfiguration(
                product, architecture, location, languages, downloadOnly, allowCdnFallback);
        }

        if (!downloadOnly)
        {
            XElement productElement = document.Root!.Element("Add")!.Element("Product")!;

            foreach (string app in exclusions)
                productElement.Add(new XElement("ExcludeApp", new XAttribute("ID", app)));
        }

        return document;
    }

    public static async Task<int> InstallAsync(
        string setupPath,
        string product,
        string architecture,
        string language,
        IEnumerable<string> exclusions,
        IProgress<string> progress,
        string? location = null,
        bool downloadOnly = false,
        bool allowCdnFallback = false)
    {
        // The setup file stays open for reading from validation until the tool has finished, so
        // it cannot be replaced in between.
        string full = Path.GetFullPath(setupPath);
        await using var setupGuard = new FileStream(
            full, FileMode.Open, FileAccess.Read, FileShare.Read);

        List<string> validation = await ValidateOdtAsync(setupPath);

        foreach (string line in validation)
            progress.Report(line);

        if (!validation.Contains(IdentityPassed))
            throw new InvalidOperationException("The selected deployment tool requires manual review.");

        if (!downloadOnly)
        {
            OfficeDetectionResult detection = DetectOffice();

            if (detection.Detected)
            {
                foreach (string line in detection.Details)
                    progress.Report(line);

                throw new InvalidOperationException(
                    "Existing Office installation detected. Review or remove it before deployment.");
            }
        }

        XDocument configuration = BuildConfiguration(
            product, architecture, language, exclusions, location, downloadOnly, allowCdnFallback);

        string folder = Path.Combine(
            Path.GetDirectoryName(OfficeAcquisitionService.CacheRoot)!,
            "Configurations");

        Directory.CreateDirectory(folder);

        string file = Path.Combine(
            folder,
            (downloadOnly ? "Download-" : "Configure-") + Guid.NewGuid().ToString("N") + ".xml");

        configuration.Save(file);
        progress.Report("Configuration: " + file);

        var start = new ProcessStartInfo
        {
            FileName = full,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(full)!
        };

        start.ArgumentList.Add(downloadOnly ? "/download" : "/configure");
        start.ArgumentList.Add(file);

        // Installing changes the machine and needs elevation; declining the prompt throws the
        // Win32Exception that the window records as Cancelled.
        if (!downloadOnly)
        {
            start.Verb = "runas";
            progress.Report("Administrator approval requested.");
        }

        using Process process = Process.Start(start) ??
            throw new InvalidOperationException("The Office Deployment Tool could not start.");

        progress.Report(downloadOnly
            ? "Downloading Office repository..."
            : "Office Deployment Tool running...");

        await process.WaitForExitAsync();

        progress.Report(
            $"ODT exit code: {process.ExitCode} ({OperationHistoryService.GetInstallerStatus(process.ExitCode)})");

        return process.ExitCode;
    }
}
