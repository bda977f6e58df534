/*
 * Keeps the list of shared-folder sources in one indented JSON file under the application data
 * root, and decides which paths count as acceptable UNC shares. Load returns the whole list, and
 * Save checks every entry and then rewrites the file through a temporary file. Add and Delete load
 * the list, change it and save it again. One static lock orders all of these within the process;
 * Add and Delete call Load and Save while already holding it, which works because C# locks are
 * re-entrant for the same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Repositories;

public static class NetworkRepositoryStore
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string StorageFolder
        => Path.Combine(ApplicationStorageService.DataRoot, "Network");

    private static string StorageFile
        => Path.Combine(StorageFolder, "repositories.json");

    /// <summary>
    /// Accepts only plain \\server\share paths. For example, "\\srv\apps" passes, "\\srv" fails
    /// with one segment, "\\srv\IPC$" fails, and "\\?\C:\x" fails on its prefix.
    /// </summary>
    public static bool IsValidNetworkPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        path = path.Trim();

        if (!path.StartsWith(@"\\") ||
            path.StartsWith(@"\\?\") ||
            path.StartsWith(@"\\.\"))
            return false;

        // Banning the colon also rules out drive-qualified and stream-qualified paths.
        if (path.IndexOfAny(['*', '?', '"', '<', '>', '|', ':']) >= 0)
            return false;

        // Stripping the leading backslashes makes part 0 the server and part 1 the share;
        // RemoveEmptyEntries collapses doubled separators, so "\\srv\\apps" still yields two
        // parts.
        var parts = path.TrimStart('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length < 2)
            return false;

        // The whitespace test catches segments made only of spaces, such as "\\srv\ \x".
        if (parts.Any(p => p == "." || p == ".." || string.IsNullOrWhiteSpace(p)))
            return false;

        if (parts[1].Equals("IPC$", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    public static List<NetworkRepository> Load()
    {
        lock (SyncRoot)
        {
            if (!File.Exists(StorageFile))
                return new();

            // A missing file gives an empty list, but a file holding JSON null throws
            // InvalidDataException, and malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<List<NetworkRepository>>(File.ReadAllText(StorageFile), Options)
                   ?? throw new InvalidDataException("Invalid network repository data.");
        }
    }

    public static void Save(List<NetworkRepository> repositories)
    {
        ArgumentNullException.ThrowIfNull(repositories);

        // Every entry is checked before the lock is taken and before anything is written, so one
        // bad entry leaves the stored file unchanged.
        foreach (var repository in repositories)
        {
            if (string.IsNullOrWhiteSpace(repository.Name))
                throw new ArgumentException("Repository name is required.");

            if (!IsValidNetworkPath(repository.NetworkPath))
                throw new ArgumentException("Invalid UNC network path.");
        }

        lock (SyncRoot)
        {
            Directory.CreateDirectory(StorageFolder);

            // Writing to a uniquely named temporary file and then moving it over the target with
            // overwrite means readers never see a half-written list.
            var temporaryFile = StorageFile + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                File.WriteAllText(temporaryFile, JsonSerializer.Serialize(repositories, Options));
                File.Move(temporaryFile, StorageFile, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only
                // removes it when the write or the move failed.
                if (File.Exists(temporaryFile))
                    File.Delete(temporaryFile);
            }
        }
    }

    public static void Add(NetworkRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // Trailing backslashes are trimmed so "\\srv\apps\" and "\\srv\apps" are treated as the
        // same share in the duplicate check below.
        repository.Name = repository.Name.Trim();
        repository.NetworkPath = repository.NetworkPath.Trim().TrimEnd('\\');

        lock (SyncRoot)
        {
            var repositories = Load();

            // Duplicates are found by path alone, compared without regard to case; two entries
            // with the same name are allowed.
            if (repositories.Any(r =>
                    string.Equals(r.NetworkPath, repository.NetworkPath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Network repository already exists.");

            repositories.Add(repository);
            Save(repositories);
        }
    }

    public static void Delete(string id)
    {
        lock (SyncRoot)
        {
            var repositories = Load();
            // An id that matches nothing removes nothing, but the file is still rewritten.
            repositories.RemoveAll(r => r.Id == id);
            Save(repositories);
        }
    }
}
