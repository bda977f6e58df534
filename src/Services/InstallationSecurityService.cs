/*
 * Decides whether a local installer may run. The checks go in order: full path, file present,
 * supported extension, well-formed expected hash, hash match, then signature status. A valid
 * signature permits the install, an unsigned file needs manual review, and every other status
 * stays blocked. A permitted or review result is hashed once more at the end. Messages follow the
 * current language, except for exception text.
 */
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class InstallationSecurityService
{
    /// <summary>
    /// Returns the Spanish text only when the current language is es; any other value gets English.
    /// </summary>
    private static string Local(string en, string es) => LanguageService.CurrentLanguage == "es" ? es : en;

    public static async Task<SecurityAssessmentResult> AssessAsync(string filePath, string expectedHash)
    {
        // Starting as Blocked means each early return below leaves the installer refused.
        var result = new SecurityAssessmentResult { FilePath = filePath, ExpectedSHA256 = expectedHash ?? "", Decision = SecurityDecision.Blocked };
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath)) { result.Reason = Local("Invalid installer path.", "Ruta del instalador no valida."); return result; }
            result.FileExists = File.Exists(filePath);
            if (!result.FileExists) { result.Reason = Local("Installer file is unavailable.", "El instalador no esta disponible."); return result; }
            if (!InstallerVerificationService.IsSupportedInstaller(filePath)) { result.Reason = Local("Unsupported installer format.", "Formato de instalador no compatible."); return result; }
            expectedHash = (expectedHash ?? "").Trim();
            // After trimming, the expected hash must be exactly 64 hex digits, the length of a
            // SHA-256 value written in hex.
            if (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit)) { result.Reason = Local("A valid SHA-256 reference is required.", "Se requiere una referencia SHA-256 valida."); return result; }
            result.IntegrityVerified = await InstallerVerificationService.VerifySHA256Async(filePath, expectedHash);
            if (!result.IntegrityVerified) { result.Reason = Local("Installer integrity verification failed.", "Error de verificacion de integridad."); return result; }
            result.Signature = await SignatureVerificationService.VerifyAsync(filePath);
            switch (result.Signature.Status)
            {
                case "Valid": result.Decision = SecurityDecision.Permitted; result.Reason = Local("Integrity and digital signature checks passed.", "Verificaciones de integridad y firma superadas."); break;
                case "NotSigned": result.Decision = SecurityDecision.ReviewRequired; result.Reason = Local("Unsigned installer. Manual security review required.", "Instalador sin firma. Requiere revision de seguridad."); break;
                // This case and the two below leave Decision at Blocked and only set the reason.
                case "HashMismatch": result.Reason = Local("Digital signature integrity mismatch.", "Error de integridad de la firma digital."); break;
                case "NotTrusted": result.Reason = Local("Windows does not trust the signature.", "Windows no confia en la firma."); break;
                default: result.Reason = Local("Digital signature could not be verified: ", "No se pudo verificar la firma digital: ") + result.Signature.Status; break;
            }
            if (result.CanInstall)
            {
                // The file is hashed again after the signature check, so a file swapped between
                // the two reads is caught and blocked.
                result.IntegrityVerified = await InstallerVerificationService.VerifySHA256Async(filePath, expectedHash);
                if (!result.IntegrityVerified) { result.Decision = SecurityDecision.Blocked; result.Reason = Local("Installer changed during verification.", "El instalador cambio durante la verificacion."); }
            }
        }
        catch (Exception ex) { result.Decision = SecurityDecision.Blocked; result.Reason = ex.Message; }
        return result;
    }
}
