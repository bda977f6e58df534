/*
 * Keeps deployment profiles under the application's Profiles folder, one indented JSON file per
 * profile named after its Id. Load returns them sorted by name; Save writes or replaces one file;
 * Delete removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Repositories;

public static class DeploymentProfileStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string PathFor(string id) =>
        Path.Combine(ApplicationStorageService.ProfilesDirectory, Path.GetFileName(id) + ".json");

    public static List<DeploymentProfile> Load()
    {
        if (!Directory.Exists(ApplicationStorageService.ProfilesDirectory))
            return new();

        return Directory.EnumerateFiles(ApplicationStorageService.ProfilesDirectory, "*.json")
            .Select(file => JsonSerializer.Deserialize<DeploymentProfile>(File.ReadAllText(file), Options))
            .OfType<DeploymentProfile>()
            .OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static void Save(DeploymentProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("Profile name is required.", nameof(profile));

        Directory.CreateDirectory(ApplicationStorageService.ProfilesDirectory);
        File.WriteAllText(PathFor(profile.Id), JsonSerializer.Serialize(profile, Options));
    }

    public static void Delete(string id)
    {
        var path = PathFor(id);
        if (File.Exists(path))
            File.Delete(path);
    }
}
