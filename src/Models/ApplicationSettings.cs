/*
 * User preferences: schema version, language defaulting to "system", and a start-maximised flag.
 */
namespace ValsaNex.Models;

public sealed class ApplicationSettings
{
    public int SchemaVersion { get; set; } = 1;
    public string Language { get; set; } = "system";
    public bool StartMaximized { get; set; }
}
