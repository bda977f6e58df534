/*
 * Checks a custom installer before use. It reports a status code and a localized message for the
 * first check that fails: path present and absolute, supported extension, file present, file not
 * empty, recorded hash of 64 characters, and hash match. The signature is not checked here. Any
 * exception, including a null package, becomes VALIDATION_ERROR instead of propagating.
 */
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class InstallerValidationService
{
    private static string Local(string en, string es) => LanguageService.CurrentLanguage == "es" ? es : en;

    public static async Task<InstallerValidationResult> ValidateAsync(CustomSoftwarePackage package)
    {
        // IsValid is set to true only on the final success path.
        var result = new InstallerValidationResult();
        try
        {
            ArgumentNullException.ThrowIfNull(package);
            result.FilePath = package.InstallerPath;
            if (string.IsNullOrWhiteSpace(package.InstallerPath)) { result.StatusCode = "INVALID_PATH"; result.Message = Local("Installer path is missing.", "Falta la ruta del instalador."); return result; }
            if (!Path.IsPathFullyQualified(package.InstallerPath)) { result.StatusCode = "INVALID_PATH"; result.Message = Local("An absolute path is required.", "Se requiere una ruta absoluta."); return result; }
            // The extension check runs before the existence check, so a missing file with an
            // unsupported extension reports UNSUPPORTED_TYPE.
            result.SupportedType = InstallerVerificationService.IsSupportedInstaller(package.InstallerPath);
            if (!result.SupportedType) { result.StatusCode = "UNSUPPORTED_TYPE"; result.Message = Local("Unsupported installer format.", "Formato de instalador no compatible."); return result; }
            result.FileExists = File.Exists(package.InstallerPath);
            if (!result.FileExists) { result.StatusCode = "FILE_MISSING"; result.Message = Local("Installer unavailable. Check your USB, local drive or network connection.", "Instalador no disponible. Comprueba el USB, disco local o conexión de red."); return result; }
            result.FileSize = new FileInfo(package.InstallerPath).Length;
            if (result.FileSize <= 0) { result.StatusCode = "EMPTY_FILE"; result.Message = Local("Installer file is empty.", "El archivo del instalador está vacío."); return result; }
            // Only the trimmed length is checked here, not whether the characters are hex.
            if (string.IsNullOrWhiteSpace(package.SHA256) || package.SHA256.Trim().Length != 64) { result.StatusCode = "MISSING_HASH"; result.Message = Local("A valid SHA-256 reference is required.", "Se requiere una referencia SHA-256 válida."); return result; }
            result.ActualHash = await InstallerVerificationService.CalculateSHA256Async(package.InstallerPath);
            // The computed hash is uppercase hex, so the comparison ignores case to accept a
            // lowercase reference.
            result.HashMatches = string.Equals(result.ActualHash, package.SHA256.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!result.HashMatches) { result.StatusCode = "HASH_MISMATCH"; result.Message = Local("Installer has changed. Import and verify the new file before continuing.", "El instalador ha cambiado. Importa y verifica el nuevo archivo antes de continuar."); return result; }
            result.IsValid = true; result.StatusCode = "VALIDATED"; result.Message = Local("File and integrity checks passed.", "Comprobaciones de archivo e integridad superadas.");
            return result;
        }
        catch (Exception ex) { result.IsValid = false; result.StatusCode = "VALIDATION_ERROR"; result.Message = Local("Validation error: ", "Error de validación: ") + ex.Message; return result; }
    }
}
