/*
 * Fetches the Office deployment tool package into a new per-session cache folder and later
 * launches it for extraction; both public methods refuse to run elevated. DownloadAsync scrapes
 * the download page for exactly one matching link, streams the package under a size cap, checks
 * its Authenticode signer through a child PowerShell process and records a SHA-256 hash in an
 * OfficeAcquisitionResult. ExtractAsync takes that result back and confirms the paths still fit
 * the cache layout DownloadAsync built. It then re-checks the signer and hash, runs the package's
 * own wizard, and passes the resulting setup.exe to Microsoft365DeploymentService for validation.
 * CheckAncestors rejects filesystem links on the cache folders and the package path.
 */
namespace ValsaNex.Services;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Carries the package path, its sibling Extracted folder and the uppercase hex SHA-256 from
/// DownloadAsync to ExtractAsync, which rejects it unless the paths match that layout and the hash
/// still matches.
/// </summary>
public sealed record OfficeAcquisitionResult(
    string PackagePath,
    string ExtractionFolder,
    string SHA256);

public static class OfficeAcquisitionService
{
    private const string OfficialPage =
        "https://www.microsoft.com/en-us/download/confirmation.aspx?id=49117";

    /// <summary>
    /// A 100 MiB cap, applied both to the declared Content-Length and to the running byte count
    /// while streaming.
    /// </summary>
    private const long MaximumDownloadSize = 100L * 1024L * 1024L;

    /// <summary>
    /// Recomputed on each access; ExtractAsync's containment check compares package paths against
    /// this same location.
    /// </summary>
    public static string CacheRoot =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Zenvalor",
            "OfficeDeployment",
            "ODT-Cache");

    /// <summary>
    /// Checks the path itself and then every parent, ending when Path.GetDirectoryName returns null
    /// at the root; for example, C:\a\b checks C:\a\b, then C:\a, then C:\. File.GetAttributes
    /// throws if a level does not exist, so callers create folders before checking them.
    /// </summary>
    private static void CheckAncestors(string path)
    {
        string? current = path;
        while (!string.IsNullOrEmpty(current))
        {
            FileAttributes attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(
                    "Filesystem links are not supported.");

            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Accepts only HTTPS on the default port 443, with no user-info part and the exact host
    /// compared without case. The file name must look like officedeploymenttool_ followed by digits
    /// and dashes, then .exe. Query strings play no part because only AbsolutePath is tested.
    /// </summary>
    private static bool IsOfficialDownload(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 &&
        string.Equals(
            uri.Host,
            "download.microsoft.com",
            StringComparison.OrdinalIgnoreCase) &&
        Regex.IsMatch(
            Path.GetFileName(uri.AbsolutePath),
            "^officedeploymenttool_[0-9-]+\\.exe$",
            RegexOptions.IgnoreCase);

    private static async Task<Uri> ResolveDownloadAsync(
        HttpClient client,
        CancellationToken token)
    {
        using HttpResponseMessage response =
            await client.GetAsync(OfficialPage, token);

        // The caller's handler disables automatic redirects, so a 3xx page response throws here.
        response.EnsureSuccessStatusCode();

        string html = await response.Content.ReadAsStringAsync(token);
        // Decodes HTML entities and turns JSON-escaped slashes back into plain ones, so links
        // embedded in script data match the same pattern as ordinary href values.
        string decoded =
            WebUtility.HtmlDecode(html).Replace("\\/", "/");

        // The lazy match cannot cross quotes, whitespace or angle brackets, so one match never
        // spans two links. Copies differing only by case collapse to one before the stricter
        // IsOfficialDownload filter runs.
        List<Uri> candidates = Regex
            .Matches(
                decoded,
                "https://download\\.microsoft\\.com/" +
                "[^\\s\"'<>]+?officedeploymenttool_[0-9-]+\\.exe",
                RegexOptions.IgnoreCase)
            .Select(x => x.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(x => new Uri(x))
            .Where(IsOfficialDownload)
            .ToList();

        // Both zero links and several distinct links fail, so a page listing two different
        // versions is rejected rather than one being picked.
        if (candidates.Count != 1)
        {
            throw new InvalidOperationException(
                "A unique official ODT download could not be resolved. " +
                "Use the official Microsoft download page.");
        }

        return candidates[0];
    }

    internal static async Task VerifySignatureAsync(
        string executable,
        CancellationToken token)
    {
        // An absolute path under the system directory, so the PowerShell that runs does not depend
        // on PATH.
        string powershell = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell\\v1.0\\powershell.exe");

        var start = new ProcessStartInfo
        {
            FileName            = powershell,
            UseShellExecute     = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow      = true,
            WorkingDirectory    = Environment.SystemDirectory
        };

        // Pass path via environment variable — never interpolated into the command string
        // to avoid shell injection from crafted file paths.
        start.Environment["TSI_ODT_PACKAGE"] = executable;
        // ArgumentList quotes each element separately. The script exits with code 10 when the
        // status is not Valid or there is no signer certificate; otherwise it prints the
        // certificate Subject as its only output.
        foreach (string argument in new[]
        {
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            "$ErrorActionPreference='Stop'; " +
            "$s=Get-AuthenticodeSignature -LiteralPath $env:TSI_ODT_PACKAGE; " +
            "if($s.Status -ne 'Valid' -or $null -eq $s.SignerCertificate)" +
            "{exit 10}; " +
            "$s.SignerCertificate.Subject"
        })
        {
            start.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(start) ??
            throw new InvalidOperationException(
                "Signature verification could not start.");

        // Both pipes are drained concurrently before waiting for exit, so the child cannot stall
        // on a full, unread output buffer.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();

        using var verificationTimeout =
            CancellationTokenSource.CreateLinkedTokenSource(token);

        // The caller's token and the 60-second limit share one source, so either one ends the
        // wait; the child is then killed and the cancellation rethrown.
        verificationTimeout.CancelAfter(TimeSpan.FromSeconds(60));

        try
        {
            await process.WaitForExitAsync(verificationTimeout.Token);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
                process.Kill();

            throw;
        }

        // The Subject must equal the expected distinguished name exactly, apart from case and
        // surrounding whitespace. Any other signer or any extra output fails this check even with
        // exit code 0.
        string signer =
            (await stdout.WaitAsync(TimeSpan.FromSeconds(5))).Trim();

        // Awaited only so the read finishes; the error text is never inspected.
        await stderr.WaitAsync(TimeSpan.FromSeconds(5));

        if (process.ExitCode != 0 ||
            !string.Equals(
                signer,
                "CN=Microsoft Corporation, O=Microsoft Corporation, " +
                "L=Redmond, S=Washington, C=US",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Valid Microsoft Corporation signature required.");
        }
    }

    public static async Task<OfficeAcquisitionResult> DownloadAsync(
        IProgress<string> progress,
        CancellationToken token)
    {
        if (WindowsRepairService.IsAdministrator())
        {
            throw new InvalidOperationException(
                "Run TSI PRO without elevation.");
        }

        // Redirects and cookies are off for both the page request and the package request, so a
        // 3xx answer from either one fails EnsureSuccessStatusCode instead of being followed.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies        = false,
        };

        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(3),
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Zenvalor-TSI-Pro/0.9.6");

        progress.Report(
            "Resolving official Microsoft download...");

        Uri downloadUri =
            await ResolveDownloadAsync(client, token);

        progress.Report(
            "Official URL: " + downloadUri.AbsoluteUri);

        string localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        // Each level is checked only after it exists: LocalApplicationData first, then the cache
        // root once created, then the session folder and its Extracted subfolder.
        CheckAncestors(localAppData);
        Directory.CreateDirectory(CacheRoot);
        CheckAncestors(CacheRoot);

        // A new GUID in N format (32 hex digits, no dashes) gives each download its own folder, so
        // FileMode.CreateNew below does not collide with earlier packages.
        string sessionFolder = Path.Combine(
            CacheRoot,
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(sessionFolder);
        CheckAncestors(sessionFolder);

        // The file name comes from the validated URI, so it matches the officedeploymenttool_
        // pattern.
        string package = Path.Combine(
            sessionFolder,
            Path.GetFileName(downloadUri.AbsolutePath));

        string extraction = Path.Combine(
            sessionFolder,
            "Extracted");

        Directory.CreateDirectory(extraction);
        CheckAncestors(extraction);

        using (var response = await client.GetAsync(
            downloadUri,
            HttpCompletionOption.ResponseHeadersRead,
            token))
        {
            response.EnsureSuccessStatusCode();

            // A declared length of 0 or one over the cap is rejected before any bytes are read. A
            // missing Content-Length skips this test and leaves the running count as the only
            // guard.
            if (response.Content.Headers.ContentLength is long length &&
                (length <= 0 || length > MaximumDownloadSize))
            {
                throw new IOException(
                    "Unexpected download size.");
            }

            long received = 0;

            await using (Stream source =
                await response.Content.ReadAsStreamAsync(token))
            await using (var destination = new FileStream(
                package,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                var buffer = new byte[64 * 1024];

                while (true)
                {
                    int bytes = await source.ReadAsync(
                        buffer.AsMemory(),
                        token);

                    if (bytes == 0)
                        break;

                    received += bytes;

                    // Checked before each write, so the file on disk never exceeds the cap.
                    if (received > MaximumDownloadSize)
                    {
                        throw new IOException(
                            "Download size limit exceeded.");
                    }

                    await destination.WriteAsync(
                        buffer.AsMemory(0, bytes),
                        token);
                }

                await destination.FlushAsync(token);
                // FlushAsync empties the stream's own buffer, then Flush(true) asks the OS to
                // commit the data to disk before the file is reopened for checking.
                destination.Flush(flushToDisk: true);
            }

            if (received == 0)
                throw new IOException("Empty download.");

            // A declared length that differs from the bytes received means a cut-off transfer; for
            // example, 5,000,000 declared and 4,999,000 received throws.
            if (response.Content.Headers.ContentLength is long expected &&
                expected != received)
            {
                throw new IOException("Incomplete download.");
            }

            progress.Report(
                $"Downloaded bytes: {received}");
        }

        CheckAncestors(package);

        // Hash and signature are checked while the file is held open,
        // so no other process can write to it in between.
        using var signatureAndHashGuard = new FileStream(
            package, FileMode.Open, FileAccess.Read, FileShare.Read);

        progress.Report(
            "Verifying Microsoft signature...");

        // The child process reads the file by path while the guard handle stays open; the hash is
        // then read through the guard handle itself, starting at position 0.
        await VerifySignatureAsync(package, token);

        using var sha = SHA256.Create();
        // Yields 64 uppercase hex characters; ExtractAsync compares against this value without
        // regard to case.
        string hash = Convert.ToHexString(
            await sha.ComputeHashAsync(signatureAndHashGuard, token));

        progress.Report("Microsoft signature: VALID");
        progress.Report($"SHA256: {hash}");
        progress.Report("ODT package downloaded and verified.");

        return new OfficeAcquisitionResult(
            package,
            extraction,
            hash);
    }

    public static async Task<string> ExtractAsync(
        OfficeAcquisitionResult package,
        IProgress<string> progress,
        CancellationToken token)
    {
        if (WindowsRepairService.IsAdministrator())
        {
            throw new InvalidOperationException(
                "Run TSI PRO without elevation.");
        }

        // The trailing separator on the root makes the prefix test match only whole folder names,
        // so a sibling such as ODT-Cache2 does not pass.
        string fullPackage = Path.GetFullPath(package.PackagePath);
        string fullCacheRoot = Path.GetFullPath(CacheRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        if (!fullPackage.StartsWith(
            fullCacheRoot,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Package is outside the ODT cache.");
        }

        string packageDirectory = Path.GetDirectoryName(fullPackage) ??
            throw new InvalidOperationException(
                "Invalid package directory.");

        // The extraction folder must be exactly the Extracted sibling of the package, the layout
        // DownloadAsync created; a result naming any other folder is refused.
        string expectedExtraction =
            Path.Combine(packageDirectory, "Extracted");

        if (!string.Equals(
            expectedExtraction,
            Path.GetFullPath(package.ExtractionFolder),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Unexpected extraction directory.");
        }

        CheckAncestors(fullPackage);
        CheckAncestors(expectedExtraction);

        await using var fileGuard = new FileStream(
            fullPackage,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        // The signer and hash are checked again at launch time, and the hash must equal the value
        // recorded in the result.
        await VerifySignatureAsync(
            fullPackage,
            token);

        using var sha = SHA256.Create();
        string currentHash = Convert.ToHexString(
            await sha.ComputeHashAsync(fileGuard, token));

        if (!string.Equals(
            currentHash,
            package.SHA256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(
                "ODT package fingerprint changed.");
        }

        progress.Report(
            "Opening Microsoft's extraction wizard.");
        progress.Report(
            "Select extraction folder: " +
            expectedExtraction);

        // With UseShellExecute the package starts as a normal program launch and opens its own
        // wizard, where the user picks the folder reported above.
        var start = new ProcessStartInfo
        {
            FileName = fullPackage,
            UseShellExecute = true,
            WorkingDirectory = packageDirectory,
        };

        using Process process = Process.Start(start) ??
            throw new InvalidOperationException(
                "ODT extraction could not start.");

        await process.WaitForExitAsync();

        // A nonzero exit code from the wizard counts as failure, even if files were written.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                "ODT extraction did not complete successfully.");
        }

        // Only the expected folder is looked in, so extracting elsewhere in the wizard ends in
        // FileNotFoundException.
        string setup = Path.Combine(
            expectedExtraction,
            "setup.exe");

        if (!File.Exists(setup))
        {
            throw new FileNotFoundException(
                "setup.exe not found in the selected extraction folder.");
        }

        var validation =
            await Microsoft365DeploymentService.ValidateOdtAsync(setup);

        foreach (string line in validation)
            progress.Report(line);

        // The report must contain this exact line; without it, setup.exe is not returned.
        if (!validation.Contains(Microsoft365DeploymentService.IdentityPassed))
        {
            throw new InvalidOperationException(
                "Extracted ODT requires manual review.");
        }

        return setup;
    }
}
