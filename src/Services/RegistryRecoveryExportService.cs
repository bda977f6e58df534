/*
 * Exports one registry backup as a text copy for manual review. The backup's record is read and
 * revalidated, and the export bytes are read once, compared with the recorded size and SHA-256 and
 * checked for the registry export header. Only those verified bytes are written out, as UTF-8 text
 * below a block of review lines, so the copy no longer starts with the header that the registry
 * editor needs and cannot be imported by opening it. The written file is read back and compared
 * before its path is returned. The registry itself is never touched.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValsaNex.Services;

public static class RegistryRecoveryExportService
{
    public static string ExportRoot => Path.Combine(ApplicationStorageService.DataRoot, "RegistryExports");

    public static async Task<string> ExportAsync(string id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var record = RegistryBackupInventoryService.ReadRecord(id);
        var bytes = await File.ReadAllBytesAsync(Path.Combine(RegistryBackupInventoryService.ResolveFolder(id), record.BackupFile), token);
        if (bytes.Length != record.Bytes || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), record.SHA256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Backup hash mismatch. Export blocked.");
        string export;
        using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.Unicode, true))
            export = await reader.ReadToEndAsync(token);
        if (!export.StartsWith("Windows Registry Editor Version 5.00", StringComparison.Ordinal))
            throw new IOException("Invalid registry export header.");
        var lines = new[]
        {
            "ZENVALOR REGISTRY BACKUP - REVIEW COPY",
            "Not a registry import file. Registry imported: NO",
            "Application: " + record.ApplicationName,
            "Backup ID: " + record.Id,
            "Registry key: " + record.Hive + "\\" + record.KeyPath,
            "Registry view: " + record.RegistryView,
            "Computer: " + record.ComputerName,
            "SHA256: " + record.SHA256,
            "Created UTC: " + record.CreatedAtUtc.ToString("u"),
            "--------------------------------",
            export
        };
        string text = string.Join(Environment.NewLine, lines);
        Directory.CreateDirectory(ExportRoot);
        string output = Path.Combine(ExportRoot, "ZENVALOR-Registry-Review-" + record.Id + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".txt");
        // CreateNew refuses to overwrite an earlier export with the same name.
        await using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await target.WriteAsync(Encoding.UTF8.GetBytes(text), token);
            target.Flush(true);
        }
        if (await File.ReadAllTextAsync(output, Encoding.UTF8, token) != text)
            throw new IOException("Export verification failed. Treat the exported file as incomplete.");
        return output;
    }
}
