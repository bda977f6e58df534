/*
 * Chooses where the program keeps its data: a Data folder beside the executable when a
 * portable.mode marker file sits there, otherwise a per-user local application data folder.
 * Initialize creates the standard subfolders under that root and proves it is writable by creating
 * and discarding a probe file.
 */
using System;
using System.IO;
using System.Windows;

namespace ValsaNex.Services;

public static class ApplicationStorageService
{
    public static string ApplicationDirectory { get; } =
        AppContext.BaseDirectory;

    /// <summary>
    /// Checked once, when the class is first used; adding or removing the marker later has no
    /// effect until the process restarts.
    /// </summary>
    public static bool IsPortable { get; } =
        File.Exists(Path.Combine(AppContext.BaseDirectory,
                                 "portable.mode"));

    public static string PortableMarker =>
        Path.Combine(ApplicationDirectory,"portable.mode");

    public static string ModeName =>
        IsPortable ? "Portable" : "Installed";

    public static string InstalledRoot =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Zenvalor",
            "TSI-Pro");

    public static string DataRoot =>
        IsPortable
        ? Path.Combine(ApplicationDirectory,"Data")
        : InstalledRoot;

    public static string ProfilesDirectory =>
        Path.Combine(DataRoot,"Profiles");

    public static string NetworkDirectory =>
        Path.Combine(DataRoot,"Network");

    public static string LogsDirectory =>
        Path.Combine(DataRoot,"Logs");

    public static string HistoryDirectory =>
        Path.Combine(DataRoot,"History");

    public static string SettingsDirectory =>
        Path.Combine(DataRoot,"Settings");

    public static string IconsDirectory =>
        Path.Combine(DataRoot,"Icons");

    public static void Initialize()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(ProfilesDirectory);
        Directory.CreateDirectory(NetworkDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(HistoryDirectory);
        Directory.CreateDirectory(SettingsDirectory);
        Directory.CreateDirectory(IconsDirectory);

        string test=Path.Combine(
            DataRoot,".write-test-"+Guid.NewGuid().ToString("N"));

        // CreateNew with a unique name fails instead of overwriting, and DeleteOnClose removes the
        // probe when the stream closes. An unwritable root throws out of Initialize.
        using(new FileStream(
            test,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.DeleteOnClose))
        {
        }
    }
}
