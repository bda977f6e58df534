/*
 * Lists, verifies and exports quarantined files. Each file lives in a folder named by a
 * 32-hex-digit GUID that holds record.json metadata and a recovery.bin payload. Reads pass a
 * metadata check (size cap, matching id, fixed payload name, 64-hex SHA-256, byte count up to 512
 * MiB), and the payload opener insists its length matches the record. Export hashes the payload
 * and copies it to a new file in a non-protected folder of the user profile. It then rereads the
 * copy and compares length and hash before returning the path.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNex.Services;

public sealed record RecoveryInventory(List<QuarantineRecord> Records,List<string> Warnings);

public static class QuarantineRecoveryService
{
    private const long MaximumFileSize=512L*1024*1024;

    /// <summary>
    /// Unlike the portable path walk, a missing path is not skipped: File.GetAttributes throws, so
    /// every ancestor must exist and none may be a link or junction.
    /// </summary>
    private static void CheckAncestors(string path)
    {
        string? current=path;
        while(!string.IsNullOrEmpty(current))
        {
            if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidOperationException("Filesystem links are not supported.");
            current=Path.GetDirectoryName(current);
        }
    }

    private static string GetRecordFolder(string id)
    {
        // Only the N format is accepted (32 hex digits, no separators), so the id cannot carry
        // path characters into Path.Combine.
        if(!Guid.TryParseExact(id,"N",out _))
            throw new InvalidOperationException("Invalid recovery identifier.");
        string root=Path.GetFullPath(LeftoverQuarantineService.QuarantineRoot);
        CheckAncestors(root);
        string folder=Path.Combine(root,id);
        CheckAncestors(folder);
        
        return folder;
    }

    private static QuarantineRecord ReadRecord(string id)
    {
        string file=Path.Combine(GetRecordFolder(id),"record.json");
        
        CheckAncestors(file);
        using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The length is checked before deserializing, so oversized metadata is refused without
        // being parsed.
        if(stream.Length>64L*1024)
            throw new InvalidOperationException("Recovery metadata exceeds the supported size.");
        
        var record=JsonSerializer.Deserialize<QuarantineRecord>(stream);
        
        if(record==null || record.Id!=id || record.StoredFile!="recovery.bin" || record.SHA256==null || record.SHA256.Length!=64 || !record.SHA256.All(Uri.IsHexDigit) || record.Bytes<0 || record.Bytes>MaximumFileSize || string.IsNullOrWhiteSpace(record.OriginalPath) || string.IsNullOrWhiteSpace(record.ApplicationName))
            throw new InvalidOperationException("Invalid recovery metadata.");
        
        return record;
    }

    public static RecoveryInventory LoadInventory()
    {
        var records=new List<QuarantineRecord>();
        var warnings=new List<string>();
        string root=Path.GetFullPath(LeftoverQuarantineService.QuarantineRoot);
        
        if(!Directory.Exists(root))
            return new RecoveryInventory(records,warnings);

        CheckAncestors(root);
        int scanned=0;
        foreach(var folder in Directory.EnumerateDirectories(root))
        {
            // The scan stops after 10,000 folders with a warning. A folder that fails, including
            // one whose name is not a GUID, adds a warning instead of ending the listing.
            if(++scanned>10_000)
            {
                warnings.Add("Recovery inventory limit reached.");
                break;
            }
            try
            {
                var id=Path.GetFileName(folder);
                records.Add(ReadRecord(id));
            }
            catch(Exception ex)
            {
                warnings.Add(folder + ": " + ex.Message);
            }
        }

        return new(records.OrderByDescending(x=>x.CreatedAt).ToList(),warnings);
    }

    private static async Task<string> HashAsync(Stream stream,CancellationToken token)
    {
        using var sha=SHA256.Create();
        return Convert.ToHexString(await sha.ComputeHashAsync(stream,token));
    }

    private static FileStream OpenPayload(QuarantineRecord record)
    {
        string payload=Path.Combine(GetRecordFolder(record.Id),"recovery.bin");
        CheckAncestors(payload);
        var stream=new FileStream(payload,FileMode.Open,FileAccess.Read,FileShare.Read,bufferSize:64*1024,FileOptions.Asynchronous);

        // The stream is disposed before throwing because the caller never receives it on a size
        // mismatch.
        if(stream.Length!=record.Bytes)
        {
            stream.Dispose();
            throw new IOException("Recovery payload size mismatch.");
        }
        return stream;
    }

    public static async Task<bool> VerifyAsync(string id,CancellationToken token)
    {
        var record=ReadRecord(id);
        using var stream=OpenPayload(record);
        // Convert.ToHexString yields uppercase, so the comparison ignores case.
        return string.Equals(await HashAsync(stream,token),record.SHA256,StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> RecoverAsync(string id,string destinationFolder,CancellationToken token)
    {
        if(WindowsRepairService.IsAdministrator())
            throw new InvalidOperationException("Run TSI PRO without elevation for recovery export.");
        var record=ReadRecord(id);

        string destination=Path.GetFullPath(destinationFolder);
        // Because CheckAncestors throws on a missing path, the destination folder must already
        // exist.
        CheckAncestors(destination);

        string profile=Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\')+"\\";
        if(!destination.StartsWith(profile,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select an existing folder inside your current user profile.");

        // Each listed folder, and anything beneath it, is refused; for example, the profile's
        // AppData\Local\Tools fails. Blank folder paths are skipped.
        foreach(string protectedPath in new[]{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),ApplicationStorageService.DataRoot,AppContext.BaseDirectory})
        {
            if(string.IsNullOrWhiteSpace(protectedPath)) continue;
            string prefix=Path.GetFullPath(protectedPath).TrimEnd('\\');
            if(string.Equals(destination.TrimEnd('\\'),prefix,StringComparison.OrdinalIgnoreCase) || destination.StartsWith(prefix+"\\",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Protected recovery destination.");
        }

        string output=Path.Combine(destination,"TSI-Recovered-"+id+".bin");
        using var input=OpenPayload(record);
        string originalHash=await HashAsync(input,token);
        
        if(!string.Equals(originalHash,record.SHA256,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Recovery integrity verification failed.");
        
        // The hash pass left the stream at its end, so it is rewound before copying the bytes that
        // were just verified.
        input.Position=0;

        // CreateNew fails if the output file already exists, so an earlier export is never
        // overwritten.
        using(var target=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None,bufferSize:64*1024,FileOptions.Asynchronous))
        {
            await input.CopyToAsync(target,bufferSize:64*1024,token);
            await target.FlushAsync(token);
            // FlushAsync empties the stream buffer, and Flush(true) then asks the OS to write the
            // data to disk before the reread.
            target.Flush(flushToDisk:true);
        }

        using var verify=new FileStream(output,FileMode.Open,FileAccess.Read,FileShare.Read);
        string exportedHash=await HashAsync(verify,token);
        // On a mismatch, the written file stays in place, and the exception tells the caller to
        // treat it as incomplete.
        if(verify.Length!=record.Bytes || !string.Equals(exportedHash,originalHash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Export verification failed. Treat the exported file as incomplete.");
        
        return output;
    }
}
