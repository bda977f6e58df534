/*
 * Checks an installer's Authenticode signature with Windows PowerShell's Get-AuthenticodeSignature,
 * whose status names (Valid, NotSigned, HashMismatch, NotTrusted, ...) become the result's Status.
 * The file path reaches the script through an environment variable, never through the command
 * text. The JSON the script prints is read by Parse; any failure to run or read gives a result
 * whose Status is "Error" with the message, which callers treat as not verified.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class SignatureVerificationService
{
    private const string PathVariable = "VALSANEX_SIGNATURE_PATH";

    public static async Task<SignatureVerificationResult> VerifyAsync(string path)
    {
        var result = new SignatureVerificationResult { FilePath = path };
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Installer file is unavailable.", path);

            var startInfo = new ProcessStartInfo
            {
                FileName = WindowsRepairService.PowerShell(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            startInfo.Environment[PathVariable] = path;
            foreach (var argument in new[]
                     {
                         "-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
                         "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
                         "$s=Get-AuthenticodeSignature -LiteralPath $env:" + PathVariable + "; " +
                         "[pscustomobject]@{Status=[string]$s.Status; StatusMessage=$s.StatusMessage; " +
                         "Subject=$s.SignerCertificate.Subject; Issuer=$s.SignerCertificate.Issuer; " +
                         "Thumbprint=$s.SignerCertificate.Thumbprint; ValidFrom=[string]$s.SignerCertificate.NotBefore; " +
                         "ValidUntil=[string]$s.SignerCertificate.NotAfter; TimestampPublisher=$s.TimeStamperCertificate.Subject; " +
                         "SignatureType=[string]$s.SignatureType} | ConvertTo-Json -Compress"
                     })
                startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Signature check failed to start.");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException("Signature check failed: " + await error);
            return Parse(path, await output);
        }
        catch (Exception ex)
        {
            result.Status = "Error";
            result.StatusMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Reads the script's JSON object; null fields become empty strings, and Publisher is the CN
    /// of the signer's subject (or the whole subject when it has no CN).
    /// </summary>
    internal static SignatureVerificationResult Parse(string path, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string Read(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

        var result = new SignatureVerificationResult
        {
            FilePath = path,
            Status = Read("Status"),
            StatusMessage = Read("StatusMessage"),
            Subject = Read("Subject"),
            Issuer = Read("Issuer"),
            Thumbprint = Read("Thumbprint"),
            ValidFrom = Read("ValidFrom"),
            ValidUntil = Read("ValidUntil"),
            TimestampPublisher = Read("TimestampPublisher"),
            SignatureType = Read("SignatureType")
        };
        var commonName = result.Subject.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        result.Publisher = commonName is null ? result.Subject : commonName[3..].Trim('"');
        return result;
    }
}
