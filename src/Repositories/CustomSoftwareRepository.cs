/*
 * Keeps the user's local installers in one indented JSON file under the application data root.
 * Load returns the whole list (empty when the file is missing); Add, Update and Delete load it,
 * change it and write it back through a temporary file, under one static lock. Installer paths are
 * stored in PortablePathService's form and returned resolved to full paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Repositories;

public static class CustomSoftwareRepository
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string StorageFile
        => Path.Combine(ApplicationStorageService.DataRoot, "Repository", "custom-software.json");

    public static List<CustomSoftwarePackage> Load()
    {
        lock (SyncRoot)
        {
            if (!File.Exists(StorageFile))
                return new();

            var packages = JsonSerializer.Deserialize<List<CustomSoftwarePackage>>(File.ReadAllText(StorageFile), Options)
                   ?? throw new InvalidDataException("Invalid custom software data.");
            foreach (var package in packages)
                package.InstallerPath = PortablePathService.ResolvePath(package.InstallerPath);
            return packages;
        }
    }

    public static void Add(CustomSoftwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        lock (SyncRoot)
        {
            var packages = Load();
            packages.Add(package);
            Save(packages);
        }
    }

    /// <summary>
    /// Replaces the stored entry with the same Id; an unknown Id throws.
    /// </summary>
    public static void Update(CustomSoftwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        lock (SyncRoot)
        {
            var packages = Load();
            int index = packages.FindIndex(p => p.Id == package.Id);
            if (index < 0)
                throw new InvalidOperationException("Software package not found.");

            packages[index] = package;
            Save(packages);
        }
    }

    public static void Delete(string id)
    {
        lock (SyncRoot)
        {
            var packages = Load();
            packages.RemoveAll(p => p.Id == id);
            Save(packages);
        }
    }

    private static void Save(List<CustomSoftwarePackage> packages)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorageFile)!);
        var temporaryFile = StorageFile + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // The stored copy takes the storage form; the callers' packages keep their full paths.
            var stored = JsonSerializer.SerializeToNode(packages, Options)!.AsArray();
            foreach (var package in stored)
                package![nameof(CustomSoftwarePackage.InstallerPath)] = PortablePathService.ToStoragePath(package[nameof(CustomSoftwarePackage.InstallerPath)]!.GetValue<string>());
            File.WriteAllText(temporaryFile, stored.ToJsonString(Options));
            File.Move(temporaryFile, StorageFile, true);
        }
        finally
        {
            if (File.Exists(temporaryFile))
                File.Delete(temporaryFile);
        }
    }
}
