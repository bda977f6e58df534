/*
 * Checks a user-chosen local Office source folder and builds deployment-tool configuration XML
 * that points installs at it. ValidateRepository normalises the path and rejects device-style
 * paths, control characters, missing folders and any reparse point along the path's ancestry.
 * InspectRepository and CreateConfiguration both call it first and use the full path it returns.
 * InspectRepository only produces a text report on the Office\Data folder. CreateConfiguration
 * checks edition, architecture and languages against fixed lists and assembles a Configuration
 * document.
 */
namespace ValsaNex.Services;

using System.IO;
using System.Linq;
using System.Xml.Linq;

public static class OfficeRepositoryService
{
    /// <summary>
    /// Lowercase culture tags, compared without case; MatchOS is not in this list and is handled
    /// separately in CreateConfiguration.
    /// </summary>
    private static readonly string[] SupportedLanguages =
    {
        "en-us", "en-gb", "es-es", "es-mx", "fr-fr",
        "de-de", "it-it", "pt-pt", "pt-br", "nl-nl",
        "ar-sa", "zh-cn", "zh-tw", "ja-jp", "ko-kr",
        "ru-ru", "pl-pl", "tr-tr", "sv-se", "da-dk",
        "fi-fi", "el-gr", "he-il", "hi-in"
    };

    public static string ValidateRepository(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
            throw new InvalidOperationException(
                "Select an Office repository folder.");

        // Rejects relative and drive-relative paths such as C:folder, as well as paths starting
        // with the \\?\ or \\.\ prefixes.
        if (!Path.IsPathFullyQualified(location) ||
            location.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            location.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            location.Any(char.IsControl))
        {
            throw new InvalidOperationException(
                "A standard absolute folder path is required.");
        }

        // Collapses segments such as .. so the returned string is the normalised form that callers
        // report and embed.
        string full = Path.GetFullPath(location);

        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException(
                "Office repository is unavailable.");

        // The same upward walk as CheckAncestors in OfficeAcquisitionService, rejecting any
        // reparse point from the folder up to its drive root.
        string? current = full;
        while (!string.IsNullOrEmpty(current))
        {
            FileAttributes attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(
                    "Filesystem links are not supported.");

            current = Path.GetDirectoryName(current);
        }

        return full;
    }

    public static List<string> InspectRepository(string location)
    {
        string root = ValidateRepository(location);

        var result = new List<string>
        {
            "Repository: " + root
        };

        string officeDir = Path.Combine(root, "Office");
        string dataDir = Path.Combine(officeDir, "Data");

        // A missing Office\Data folder is reported rather than thrown, so the caller still gets a
        // list.
        if (!Directory.Exists(dataDir))
        {
            result.Add("Office\\Data folder not detected.");
            result.Add(
                "Repository has not been verified.");
            return result;
        }
        // Validates the Data folder itself, because the earlier walk started at the repository
        // root and went upward.
        ValidateRepository(dataDir);

        result.Add("Office data directory detected.");

        // The listing is capped at 100 files and 50 folders, and link entries are skipped without
        // notice. Sizes are divided by 1048576 to give MiB; for example, 3,145,728 bytes shows as
        // 3.00 MiB.
        foreach (string file in Directory.EnumerateFiles(dataDir).Take(100))
        {
            var info = new FileInfo(file);
            if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
                result.Add($"{info.Name} | {info.Length / 1048576.0:F2} MiB");
        }

        foreach (string directory in Directory.EnumerateDirectories(dataDir).Take(50))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                result.Add("Data folder: " + Path.GetFileName(directory));
        }

        result.Add("Complete payload and language availability: NOT VERIFIED");
        return result;
    }

    public static XDocument CreateConfiguration(
        string product,
        string architecture,
        string location,
        IEnumerable<string> languages,
        bool downloadMode,
        bool allowCdnFallback)
    {
        CheckSelection(product, architecture);

        string safeLocation = ValidateRepository(location);

        // Duplicates that differ only by case are dropped, keeping the first spelling; for
        // example, en-US and en-us become one entry with the ID en-US.
        var selectedLanguages = languages
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selectedLanguages.Count == 0)
            throw new InvalidOperationException(
                "Select at least one language.");

        foreach (string language in selectedLanguages)
        {
            // The exact string MatchOS skips the list check only when downloadMode is false; in
            // download mode it reaches the list check and is rejected. Apart from this check,
            // downloadMode does not change the generated XML.
            if (language == "MatchOS" && !downloadMode)
                continue;

            if (!SupportedLanguages.Contains(
                language,
                StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Unsupported language: " + language);
            }
        }

        var productElement = new XElement(
            "Product",
            new XAttribute("ID", product));

        foreach (string language in selectedLanguages)
        {
            var element = new XElement(
                "Language",
                new XAttribute("ID", language));

            // MatchOS gets en-us as its Fallback; every other language keeps the caller's casing
            // in its ID.
            if (language == "MatchOS")
            {
                element.Add(
                    new XAttribute("Fallback", "en-us"));
            }

            productElement.Add(element);
        }

        // SourcePath is the validated full path, Channel is fixed to Current, and AllowCdnFallback
        // is written as uppercase TRUE or FALSE.
        var add = new XElement(
            "Add",
            new XAttribute("SourcePath", safeLocation),
            new XAttribute("OfficeClientEdition", architecture),
            new XAttribute("Channel", "Current"),
            new XAttribute(
                "AllowCdnFallback",
                allowCdnFallback ? "TRUE" : "FALSE"),
            productElement);

        return CreateDocument(add);
    }

    /// <summary>
    /// Shared with the online configuration that Microsoft365DeploymentService runs.
    /// </summary>
    internal static void CheckSelection(string product, string architecture)
    {
        // Only these two edition IDs are accepted, compared case-sensitively.
        if (product != "O365BusinessRetail" &&
            product != "O365ProPlusRetail")
        {
            throw new InvalidOperationException(
                "Unsupported Microsoft 365 edition.");
        }

        if (architecture != "32" && architecture != "64")
            throw new InvalidOperationException(
                "Unsupported architecture.");
    }

    internal static XDocument CreateDocument(XElement add)
    {
        // The Display, Updates and Property elements are fixed; only the Add element varies with
        // the caller.
        var document = new XDocument(
            new XElement(
                "Configuration",
                add,
                new XElement(
                    "Display",
                    new XAttribute("Level", "Full"),
                    new XAttribute("AcceptEULA", "FALSE")),
                new XElement(
                    "Updates",
                    new XAttribute("Enabled", "TRUE")),
                new XElement(
                    "Property",
                    new XAttribute(
                        "Name",
                        "FORCEAPPSHUTDOWN"),
                    new XAttribute("Value", "FALSE"))));

        return document;
    }
}
