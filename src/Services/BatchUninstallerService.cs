/*
 * Builds a list of removable MSI applications from the registry Uninstall keys, then rechecks a
 * technician's selection before removal. LoadInventory walks the Uninstall key under the
 * local-machine hive in both the 32-bit and 64-bit views, and once under the current-user hive,
 * which both views share. It passes each subkey name through ReadCandidate, which keeps only
 * braced-GUID Windows Installer entries that have no removal restrictions, no parent or release
 * type and no protected name. PrepareQueue rereads each chosen entry through the same
 * ReadCandidate filter and compares it with the selection and with Windows Installer's record. It
 * returns one plan item per entry, with a ready flag and a reason.
 */
using System.Linq;
using Microsoft.Win32;

namespace ValsaNex.Services;

/// <summary>
/// One entry of a prepared queue. ReadyForReview is true only when every check in PrepareQueue
/// passed; Assessment then holds the confirmation note, and otherwise holds the message of the
/// first check that failed.
/// </summary>
public sealed record BatchUninstallPlanItem(
    BatchUninstallCandidate Application,
    bool ReadyForReview,
    string Assessment);

/// <summary>
/// Result of one registry scan. Warnings collects the contexts and entries that could not be read
/// and were skipped so the scan could go on.
/// </summary>
public sealed record BatchUninstallInventory(
    List<BatchUninstallCandidate> Applications,
    List<string> Warnings);

public static class BatchUninstallerService
{
    /// <summary>
    /// Upper bound on one queue; PrepareQueue rejects any selection with more entries than this.
    /// </summary>
    public const int MaximumQueueSize = 20;
    internal const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Last filter applied by ReadCandidate. A blank or whitespace name also counts as protected,
    /// and the match is a case-insensitive substring test, so a display name containing any of
    /// these phrases anywhere is left out.
    /// </summary>
    private static bool IsProtectedName(string name)
        => string.IsNullOrWhiteSpace(name) ||
           name.Contains("Zenvalor", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Windows Driver", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Microsoft .NET", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Windows Update", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Windows SDK", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("WebView2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the value only when it is stored as a 32-bit integer (DWORD). A missing value, or
    /// one stored as a string such as "1", reads as 0.
    /// </summary>
    private static int ReadFlag(RegistryKey key, string name)
        => key.GetValue(name) is int value ? value : 0;

    /// <summary>
    /// Returns the raw text of a string value, so expandable strings keep their %VARIABLE% tokens
    /// unexpanded. Missing or non-string values yield an empty string.
    /// </summary>
    internal static string ReadText(RegistryKey key, string name)
        => key.GetValue(name, string.Empty,
            RegistryValueOptions.DoNotExpandEnvironmentNames) as string
            ?? string.Empty;

    /// <summary>
    /// Reads one uninstall registration and returns it as a candidate only if every filter passes,
    /// otherwise null. The inventory scan and the queue recheck both call it, so both apply the
    /// same rules.
    /// </summary>
    private static BatchUninstallCandidate? ReadCandidate(
        RegistryHive hive,
        RegistryView view,
        string productCode)
    {
        // The key name must be a GUID in braced "B" form. Unbraced GUIDs and ordinary key names
        // fail the exact parse and are skipped, as is Guid.Empty.
        if (!Guid.TryParseExact(productCode, "B", out var productId) ||
            productId == Guid.Empty)
        {
            return null;
        }

        // Only these two hives and two views are accepted. This matters when the hive and view
        // come from a candidate handed to PrepareQueue rather than from the scan.
        if (hive != RegistryHive.LocalMachine &&
            hive != RegistryHive.CurrentUser)
        {
            return null;
        }

        if (view != RegistryView.Registry32 &&
            view != RegistryView.Registry64)
        {
            return null;
        }

        // A 32-bit system has no 64-bit view to read.
        if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
        {
            return null;
        }

        // The product code is normalized to upper-case braced form, so a key named with lower-case
        // hex still yields the same identity string and stored path for later comparisons.
        var normalizedCode = productId.ToString("B").ToUpperInvariant();
        // Path relative to the hive root; the same path is stored in the candidate.
        var subKey = $@"{UninstallRoot}\{normalizedCode}";
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var registrationKey = baseKey.OpenSubKey(subKey, false);
        if (registrationKey is null)
        {
            return null;
        }

        // Only entries whose WindowsInstaller flag is exactly 1 count as MSI registrations that
        // can be removed by product code.
        if (ReadFlag(registrationKey, "WindowsInstaller") != 1)
        {
            return null;
        }

        // Any nonzero restriction flag excludes the entry, including NoModify and NoRepair. An
        // application that allows removal but not modification is therefore still left out.
        if (ReadFlag(registrationKey, "SystemComponent") != 0 ||
            ReadFlag(registrationKey, "NoRemove") != 0 ||
            ReadFlag(registrationKey, "NoModify") != 0 ||
            ReadFlag(registrationKey, "NoRepair") != 0)
        {
            return null;
        }

        // Entries with any ParentKeyName or ReleaseType text are excluded, which leaves only
        // top-level registrations.
        if (!string.IsNullOrWhiteSpace(ReadText(registrationKey, "ParentKeyName")) ||
            !string.IsNullOrWhiteSpace(ReadText(registrationKey, "ReleaseType")))
        {
            return null;
        }

        var name = ReadText(registrationKey, "DisplayName");
        if (IsProtectedName(name))
        {
            return null;
        }

        return new BatchUninstallCandidate(
            name,
            ReadText(registrationKey, "Publisher"),
            ReadText(registrationKey, "DisplayVersion"),
            normalizedCode,
            hive,
            view,
            subKey);
    }

    /// <summary>
    /// True for a context that a scan leaves out: the 64-bit view on a 32-bit system, and the
    /// current-user hive's 32-bit view on a 64-bit system, since both views share that hive's
    /// Uninstall key and it is read once, through the 64-bit view.
    /// </summary>
    internal static bool SkipsContext(RegistryHive hive, RegistryView view)
        => view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem ||
           hive == RegistryHive.CurrentUser && view == RegistryView.Registry32 &&
           Environment.Is64BitOperatingSystem;

    /// <summary>
    /// Scans up to three registry contexts: the local-machine hive in both views and the shared
    /// current-user hive once, or two contexts on a 32-bit system. It returns the surviving
    /// candidates plus a warning for each context or entry that could not be read. Cancellation is
    /// checked before each context and each subkey, and it is rethrown rather than recorded as a
    /// warning.
    /// </summary>
    public static BatchUninstallInventory LoadInventory(CancellationToken token)
    {
        var candidates = new List<BatchUninstallCandidate>();
        var warnings = new List<string>();
        var hives = new[]
        {
            RegistryHive.LocalMachine,
            RegistryHive.CurrentUser
        };
        var views = new[]
        {
            RegistryView.Registry32,
            RegistryView.Registry64
        };

        foreach (var hive in hives)
        {
            foreach (var view in views)
            {
                token.ThrowIfCancellationRequested();
                if (SkipsContext(hive, view))
                {
                    continue;
                }

                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var root = baseKey.OpenSubKey(UninstallRoot, false);
                    if (root is null)
                    {
                        continue;
                    }

                    var subKeys = root.GetSubKeyNames();
                    // A context with more than 20000 subkeys is skipped entirely with a warning,
                    // not read in part.
                    if (subKeys.Length > 20000)
                    {
                        warnings.Add("Registry inventory limit reached.");
                        continue;
                    }

                    foreach (var subKey in subKeys)
                    {
                        token.ThrowIfCancellationRequested();
                        // A failure on one entry is recorded, and the scan moves on to the next
                        // subkey.
                        try
                        {
                            var candidate = ReadCandidate(hive, view, subKey);
                            if (candidate is not null)
                            {
                                candidates.Add(candidate);
                            }
                        }
                        catch (Exception ex)
                        {
                            warnings.Add($"{hive}/{view}: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warnings.Add($"{hive}/{view}: {ex.Message}");
                }
            }
        }

        // Results are deduplicated with the candidate type's own equality, then sorted by display
        // name with the default string comparer.
        return new BatchUninstallInventory(
            candidates
                .Distinct()
                .OrderBy(candidate => candidate.Name)
                .ToList(),
            warnings);
    }

    /// <summary>
    /// Rechecks a selection and returns one plan item per chosen entry, in selection order. An
    /// empty or oversized selection throws. Every other failure except cancellation becomes a
    /// not-ready item carrying the failure message, so one bad entry does not block the assessment
    /// of the rest.
    /// </summary>
    public static List<BatchUninstallPlanItem> PrepareQueue(
        IEnumerable<BatchUninstallCandidate> selected,
        CancellationToken token)
    {
        // Taking one entry past the limit is enough to detect an oversized selection without
        // enumerating it in full. For example, 25 selected entries yield 21 here and trip the size
        // check below.
        var chosen = selected
            .Take(MaximumQueueSize + 1)
            .ToList();

        if (chosen.Count == 0)
        {
            throw new InvalidOperationException(
                "Select at least one MSI application.");
        }

        if (chosen.Count > MaximumQueueSize)
        {
            throw new InvalidOperationException(
                $"Maximum queue size is {MaximumQueueSize} applications.");
        }

        var review = new List<BatchUninstallPlanItem>();
        // Collects product codes that occur more than once, compared case-insensitively. Every
        // copy of such a code is marked not ready, not just the extra copies.
        var duplicateCodes = chosen
            .GroupBy(
                candidate => candidate.ProductCode,
                StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var selectedApplication in chosen)
        {
            // This check sits outside the try, so cancellation escapes instead of becoming a
            // not-ready item.
            token.ThrowIfCancellationRequested();

            try
            {
                if (duplicateCodes.Contains(selectedApplication.ProductCode))
                {
                    throw new InvalidOperationException(
                        "Duplicate product identity in queue.");
                }

                // Rereads the registration with the same filters as the scan. An entry that was
                // removed, gained a protected name or changed its flags since listing fails here.
                var current = ReadCandidate(
                    selectedApplication.Hive,
                    selectedApplication.View,
                    selectedApplication.ProductCode);

                if (current is null)
                {
                    throw new InvalidOperationException(
                        "Application registration unavailable or protected.");
                }

                // Any difference between the fresh read and the selected entry, as judged by the
                // candidate type's equality, rejects the item.
                if (current != selectedApplication)
                {
                    throw new InvalidOperationException(
                        "Application identity changed.");
                }

                var msi = MsiIdentityVerificationService.Inspect(
                    selectedApplication.ProductCode);

                // Windows Installer itself must report the product as installed; the registry
                // entry alone is not enough.
                if (msi.RegistrationAbsent || msi.State != "Installed")
                {
                    throw new InvalidOperationException(
                        "MSI installed state could not be confirmed.");
                }

                // Name, publisher and version from Windows Installer must each match the registry
                // values, ignoring case. A blank publisher or version from Windows Installer fails
                // even when the registry value is also blank, while a blank name that matches is
                // accepted.
                if (!string.Equals(
                        msi.ProductName,
                        selectedApplication.Name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("MSI product name mismatch.");
                }

                if (string.IsNullOrWhiteSpace(msi.Publisher) ||
                    !string.Equals(
                        msi.Publisher,
                        selectedApplication.Publisher,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("MSI publisher mismatch.");
                }

                if (string.IsNullOrWhiteSpace(msi.Version) ||
                    !string.Equals(
                        msi.Version,
                        selectedApplication.Version,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("MSI version mismatch.");
                }

                // Ready means only that the identity checks passed; the assessment text states
                // that technician confirmation is still required.
                review.Add(new BatchUninstallPlanItem(
                    selectedApplication,
                    true,
                    "MSI identity matches. Technician review and confirmation required."));
            }
            catch (Exception ex)
            {
                review.Add(new BatchUninstallPlanItem(
                    selectedApplication,
                    false,
                    ex.Message));
            }
        }

        return review;
    }
}
