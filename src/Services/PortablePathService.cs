/*
 * Converts installer paths to and from their stored form. In portable mode, files under the
 * application's Software Installers folder are stored as "portable:" plus a forward-slash relative
 * path; other paths keep their validated absolute form. Both directions require a fully qualified,
 * non-device path with no alternate data stream, ending in .exe or .msi. Paths inside the portable
 * folder must also have no symbolic link or junction along them. ToStoragePath resolves its own
 * output before returning, so a stored value is one that ResolvePath accepts.
 */
using System;
using System.IO;

namespace ValsaNex.Services;

public static class PortablePathService
{
    private const string Prefix = "portable:";

    public static string SoftwareDirectory =>
        Path.Combine(
            ApplicationStorageService.ApplicationDirectory,
            "Software Installers");

    private static string GetRoot()
    {
        // The single trailing separator makes the prefix checks stop at a folder boundary. For
        // example, D:\App\Software Installers\ does not match D:\App\Software Installers
        // Old\a.exe.
        return Path.GetFullPath(SoftwareDirectory).TrimEnd('\\', '/') + "\\";
    }

    private static void ValidateExtension(string path)
    {
        var extension = Path.GetExtension(path);

        if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".msi", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Only EXE and MSI installers are supported.");
        }
    }

    private static void EnsureNoReparsePoints(string path)
    {
        // Walks from the full path up through each ancestor to the drive root. Missing entries are
        // skipped, so a path that does not exist yet has only its existing ancestors checked.
        string? current = Path.GetFullPath(path);

        while (!string.IsNullOrEmpty(current))
        {
            try
            {
                var attributes = File.GetAttributes(current);

                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "Portable installer paths cannot use symbolic links or junctions.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            current = Path.GetDirectoryName(current);
        }
    }

    public static bool IsPortablePath(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    private static string ValidateAbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Installer path is required.");
        }

        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException(
                "An absolute installer path is required.");
        }

        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Device paths are not supported.");
        }

        string fullPath = Path.GetFullPath(path);
        string root = Path.GetPathRoot(fullPath) ?? throw new InvalidDataException("Invalid installer root.");
        // Any colon after the root, as in C:\Tools\setup.exe:extra, would name an alternate data
        // stream, so it is rejected.
        if (fullPath[root.Length..].Contains(':'))
            throw new InvalidDataException("Alternate data streams are not supported.");

        ValidateExtension(fullPath);

        return fullPath;
    }

    public static string ToStoragePath(string path)
    {
        string fullPath = ValidateAbsolutePath(path);

        if (!ApplicationStorageService.IsPortable)
            return fullPath;

        string root = GetRoot();
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return fullPath;
        EnsureNoReparsePoints(fullPath);

        string relative =
            Path.GetRelativePath(root, fullPath);

        // For example, D:\App\Software Installers\Tools\a.msi becomes portable:Tools/a.msi.
        // Resolving it immediately throws now if the stored form would later be refused.
        string portablePath =
            Prefix + relative.Replace('\\', '/');

        ResolvePath(portablePath);

        return portablePath;
    }

    public static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Installer path is required.");
        }

        if (!IsPortablePath(path))
        {
            string absolute = ValidateAbsolutePath(path);
            if (ApplicationStorageService.IsPortable && absolute.StartsWith(GetRoot(), StringComparison.OrdinalIgnoreCase))
                EnsureNoReparsePoints(absolute);
            return absolute;
        }

        if (!ApplicationStorageService.IsPortable)
        {
            throw new InvalidOperationException(
                "Portable installer requires portable mode.");
        }

        string relative = path
            .Substring(Prefix.Length)
            .Replace('/', '\\');

        // A rooted form or a colon would let the relative part leave the portable folder or name a
        // stream.
        if (string.IsNullOrWhiteSpace(relative) ||
            Path.IsPathRooted(relative) ||
            relative.Contains(':'))
        {
            throw new InvalidDataException(
                "Invalid portable installer path.");
        }

        foreach (string segment in relative.Split('\\'))
        {
            // Windows trims trailing dots and spaces, so such a segment could name a different
            // file than its text does. Empty, ".", ".." and trailing-dot or trailing-space
            // segments are therefore refused, and portable:Tools/../a.exe fails here.
            if (string.IsNullOrWhiteSpace(segment) ||
                segment == "." ||
                segment == ".." ||
                segment.EndsWith(".") ||
                segment.EndsWith(" "))
            {
                throw new InvalidDataException("Invalid portable path segment.");
            }
        }

        var root = GetRoot();

        string combined = Path.Combine(root, relative);
        string fullPath = ValidateAbsolutePath(combined);

        // The root is checked again after normalization, before the link walk.
        if (!fullPath.StartsWith(
            root,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Portable path exceeds its allowed directory.");
        }

        EnsureNoReparsePoints(fullPath);
        return fullPath;
    }
}
