/*
 * Records for a driver backup: each file's relative path, size and SHA-256; a manifest with device
 * details, counts and an assessment; and where the backup and manifest went.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ValsaNex.Models;

namespace ValsaNex.Services;
public sealed record DriverBackupFile(string RelativePath, long Bytes, string SHA256);
public sealed record DriverBackupManifest(string Id, string Manufacturer, string Model, string WindowsVersion, string Architecture, DateTime CreatedAtUtc, int FileCount, int InfCount, long TotalBytes, List<DriverBackupFile> Files, string Assessment);
public sealed record DriverBackupResult(string Directory, string ManifestPath, DriverBackupManifest Manifest);
