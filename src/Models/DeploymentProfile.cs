/*
 * A named set of package selections, split into catalogue ids and local-package ids; PackageCount
 * adds both lists, so three online and two offline ids display as "Office (5)".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValsaNex.Models;

public class DeploymentProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public DateTime CreatedUtc { get => CreatedAt; set => CreatedAt = value; }
    public bool IsBuiltIn { get; set; }
    public List<string> OnlinePackageIds { get; set; } = new();
    public List<string> OfflinePackageIds { get; set; } = new();

    public int PackageCount => OnlinePackageIds.Count + OfflinePackageIds.Count;
    public string DisplayName => $"{Name} ({PackageCount})";
}
