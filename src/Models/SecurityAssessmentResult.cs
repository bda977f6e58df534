/*
 * Combines the existence, hash and signature findings into one decision with a reason; CanInstall
 * is true only for Permitted, so ReviewRequired leaves it false just as Blocked does.
 */
namespace ValsaNex.Models;

public enum SecurityDecision
{
    Blocked,
    ReviewRequired,
    Permitted
}

public class SecurityAssessmentResult
{
    public string FilePath { get; set; } = "";
    public bool FileExists { get; set; }
    public bool IntegrityVerified { get; set; }
    public string ExpectedSHA256 { get; set; } = "";
    public SignatureVerificationResult? Signature { get; set; }
    public SecurityDecision Decision { get; set; }
    public string Reason { get; set; } = "";
    public bool CanInstall => Decision == SecurityDecision.Permitted;
}
