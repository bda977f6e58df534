/*
 * Finds installer files under a folder that are not already in the custom software catalogue and
 * turns each new one into an unselected catalogue package. ScanAsync loads the catalogue once and
 * builds case-insensitive sets of known full paths and SHA-256 hashes. It then walks folders with
 * an explicit stack, checking each supported installer against the path set before hashing and
 * against the hash set after. Each new package adds its path and hash to those sets, so later
 * copies in the same scan count as duplicates. Problems with single folders or files go to the
 * result's error list, and the walk carries on.
 */
using System.Diagnostics;
using System.IO;
using ValsaNex.Models;
using ValsaNex.Repositories;

namespace ValsaNex.Services;
public static class BulkImportService
{
    /// <summary>
    /// Failures and cancellation met inside the scan are recorded on the returned result instead of
    /// faulting the task; progress gets a message per folder and per installer outcome.
    /// </summary>
    public static Task<BulkImportResult> ScanAsync(string folder, bool includeSubfolders, string category, IProgress<string> progress, CancellationToken cancellationToken = default)
    {
        return Task.Run(async () =>
        {
            var result = new BulkImportResult();
            try
            {
                // These throws land in the outer general catch, so the caller gets a result
                // holding one error rather than an exception.
                if (!Path.IsPathFullyQualified(folder)) throw new ArgumentException("An absolute folder path is required.");
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The selected folder is unavailable.");

                var known = CustomSoftwareRepository.Load();
                // Catalogue paths go through GetFullPath so they compare equal to the full paths
                // built for scanned files, ignoring case.
                var knownPaths = new HashSet<string>(known.Select(p => Path.GetFullPath(p.InstallerPath)), StringComparer.OrdinalIgnoreCase);
                // Entries without a hash are left out, and stored hashes are trimmed and matched
                // ignoring case, so upper- and lower-case hex digests compare equal.
                var knownHashes = new HashSet<string>(known.Where(p => !string.IsNullOrWhiteSpace(p.SHA256)).Select(p => p.SHA256.Trim()), StringComparer.OrdinalIgnoreCase);
                // A stack gives a depth-first walk without recursion; the start folder is scanned
                // even when subfolders are off.
                var directories = new Stack<string>();
                directories.Push(folder);

                while (directories.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var current = directories.Pop();
                    progress.Report("Scanning: " + current);

                    string[] files;
                    // An unreadable folder is recorded and skipped, and continue also skips
                    // listing its subfolders below.
                    try { files = Directory.GetFiles(current); }
                    catch (Exception ex) { result.Errors.Add(current + ": " + ex.Message); continue; }

                    foreach (var file in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // FilesScanned counts every file, while InstallersFound counts each
                        // supported installer, including ones later skipped as links, empty files
                        // or duplicates.
                        result.FilesScanned++;
                        if (!InstallerVerificationService.IsSupportedInstaller(file)) continue;
                        result.InstallersFound++;
                        // The first catch below rethrows cancellation so this per-file handler
                        // cannot turn it into an error entry.
                        try
                        {
                            var info = new FileInfo(file);
                            // Reparse-point files are skipped with no error and no duplicate
                            // count.
                            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            if (info.Length <= 0) { result.Errors.Add("Empty file: " + file); continue; }
                            var fullPath = Path.GetFullPath(file);
                            // The path check runs before hashing, so catalogued files are never
                            // read.
                            if (knownPaths.Contains(fullPath))
                            {
                                result.DuplicatesFound++;
                                progress.Report("[DUPLICATE] " + info.Name);
                                continue;
                            }
                            progress.Report("[ANALYSING] " + info.Name);
                            var hash = await InstallerVerificationService.CalculateSHA256Async(fullPath);
                            // Hashing a large installer can take a while, so cancellation is
                            // checked again before the hash is used.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (knownHashes.Contains(hash))
                            {
                                result.DuplicatesFound++;
                                progress.Report("[DUPLICATE HASH] " + info.Name);
                                continue;
                            }

                            var name = Path.GetFileNameWithoutExtension(fullPath);
                            var publisher = "";
                            var version = "";
                            var description = "";
                            // Extension without the dot, upper-cased: setup.msi gives MSI, and
                            // only EXE files get their version resource read.
                            var type = Path.GetExtension(fullPath).TrimStart('.').ToUpperInvariant();
                            if (type == "EXE")
                            {
                                // Unreadable version resources are ignored and the file-name
                                // defaults stay.
                                try
                                {
                                    var version_info = FileVersionInfo.GetVersionInfo(fullPath);
                                    // ProductName replaces the file name only when it has text;
                                    // for the other fields null becomes empty.
                                    if (!string.IsNullOrWhiteSpace(version_info.ProductName)) name = version_info.ProductName;
                                    publisher = version_info.CompanyName ?? "";
                                    version = version_info.ProductVersion ?? "";
                                    description = version_info.FileDescription ?? "";
                                }
                                catch { }
                            }
                            // New packages start unselected, non-silent, not needing
                            // administrator, with integrity checks on, architecture Any and a UTC
                            // date.
                            var package = new CustomSoftwarePackage
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = name,
                                Publisher = publisher,
                                Version = version,
                                Description = description,
                                Category = category,
                                InstallerPath = fullPath,
                                InstallerType = type,
                                SHA256 = hash,
                                Architecture = "Any",
                                SilentInstallation = false,
                                RequiresAdministrator = false,
                                VerifyIntegrity = true,
                                IsSelected = false,
                                DateAdded = DateTime.UtcNow
                            };
                            result.Packages.Add(package);
                            // Recording the new path and hash makes a second copy elsewhere in the
                            // tree show up as a duplicate hash rather than a second package.
                            knownPaths.Add(fullPath);
                            knownHashes.Add(hash);
                            progress.Report("[FOUND] " + package.Name);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { result.Errors.Add(file + ": " + ex.Message); progress.Report("[WARNING] " + FileName(file)); }
                    }

                    // Subfolders are pushed only after the current folder's files are done; the
                    // stack is last-in first-out, so the last listed subfolder is scanned next.
                    if (includeSubfolders)
                    {
                        try
                        {
                            foreach (var directory in Directory.GetDirectories(current))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                try
                                {
                                    // Junctions and symbolic links to folders are not followed, so
                                    // the walk cannot loop or leave the chosen tree through them.
                                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) directories.Push(directory);
                                }
                                catch (Exception ex) { result.Errors.Add(directory + ": " + ex.Message); }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { result.Errors.Add(current + ": " + ex.Message); }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Everything found before cancellation is kept, and the result is still returned,
                // marked cancelled.
                result.Cancelled = true;
                progress.Report("Scan cancelled.");
            }
            catch (Exception ex)
            {
                result.Errors.Add(ex.Message);
                progress.Report("[ERROR] " + ex.Message);
            }
            // Packages are sorted by name on every exit path, including after cancellation or an
            // error.
            result.Packages = result.Packages.OrderBy(p => p.Name).ToList();
            return result;
        });
    }

    /// <summary>
    /// Reduces a path to its file name for warning messages.
    /// </summary>
    private static string FileName(string path) => Path.GetFileName(path);
}
