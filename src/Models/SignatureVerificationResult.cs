/*
 * Holds an installer's signature details as display strings. Status starts as "Unknown"; IsTrusted
 * needs exactly "Valid" and IsUnsigned exactly "NotSigned", compared case-sensitively, so any
 * other value makes both false.
 */
namespace ValsaNex.Models;

public class SignatureVerificationResult
{
    public string FilePath { get; set; } = "";
    public string Status { get; set; } = "Unknown";
    public string StatusMessage { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public string ValidFrom { get; set; } = "";
    public string ValidUntil { get; set; } = "";
    public string TimestampPublisher { get; set; } = "";
    public string SignatureType { get; set; } = "";
    public bool IsTrusted => Status == "Valid";
    public bool IsUnsigned => Status == "NotSigned";
}
