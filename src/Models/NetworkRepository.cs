/*
 * One saved shared-folder source; Id is a 32-character hex GUID, and DisplayName shows it as "Name
 * | \\server\share".
 */
using System;

namespace ValsaNex.Models;

public class NetworkRepository
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string NetworkPath { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public string DisplayName => $"{Name} | {NetworkPath}";
}
