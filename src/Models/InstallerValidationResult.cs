/*
 * Result of checking an installer file: whether it exists, its size, its computed hash and whether
 * that hash matches, whether its type is supported, and a status code with a message.
 */
namespace ValsaNex.Models;

public class InstallerValidationResult
{
    public bool IsValid { get; set; }
    public bool FileExists { get; set; }
    public bool HashMatches { get; set; }
    public bool SupportedType { get; set; }
    public long FileSize { get; set; }
    public string FilePath { get; set; } = "";
    public string ActualHash { get; set; } = "";
    public string StatusCode { get; set; } = "";
    public string Message { get; set; } = "";
}
