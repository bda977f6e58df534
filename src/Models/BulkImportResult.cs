/*
 * Result of a bulk installer scan, holding counters, new packages, errors and a cancellation flag;
 * NewPackages is derived from the package list, not stored.
 */
using System.Collections.Generic;

namespace ValsaNex.Models;

public class BulkImportResult
{
    public List<CustomSoftwarePackage> Packages { get; set; } = new();

    public int FilesScanned { get; set; }
    public int InstallersFound { get; set; }
    public int DuplicatesFound { get; set; }

    public int NewPackages => Packages.Count;

    public List<string> Errors { get; set; } = new();
    public bool Cancelled { get; set; }
}
