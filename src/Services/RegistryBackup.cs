/*
 * Backs up one application's registry key by running the system reg.exe export into a fresh folder
 * named by a 32-hex-digit identifier, then writes a JSON record holding the file's SHA-256, size,
 * hive, view and computer name. The inventory side reads those folders back: it revalidates each
 * record field by field, compares the backup size and lists the results newest first. A
 * verification call rehashes one backup and compares both the hash and the computer name with the
 * record. Both sides share the same root folder, file names, size limit, header text, and hive and
 * view strings.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using Microsoft.Win32; namespace ValsaNex.Services;
/// <summary>
/// Status is a fixed text set at creation, and ReadRecord does not check it.
/// </summary>
public sealed record RegistryBackupRecord(string Id,string ApplicationName,string Hive,string RegistryView,string KeyPath,string BackupFile,string SHA256,long Bytes,DateTime CreatedAtUtc,string ComputerName,string Status);
public sealed record RegistryBackupVerification(string Id,bool IntegrityValid,bool SameComputerName,string Assessment);
public static class RegistryBackupInventoryService{
 /// <summary>
 /// The limits are 32 MiB (33,554,432 bytes) per export, 64 KiB for record.json, and at most 10,000
 /// folders scanned per inventory.
 /// </summary>
 const long MaximumBackupBytes=32L*1024*1024;const long MaximumMetadataBytes=64L*1024;const int MaximumRecords=10_000;
 /// <summary>
 /// Walks from the path up through each parent until Path.GetDirectoryName yields null or empty,
 /// and throws if any level has the reparse-point attribute. File.GetAttributes also throws when a
 /// level does not exist, so the path must already exist.
 /// </summary>
 static void CheckAncestors(string path){for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Filesystem link detected.");}}
 /// <summary>
 /// Accepts only the 32-hex-digit form without dashes that CreateBackupAsync produces, and rejects
 /// Guid.Empty, so the id cannot add separators or dots to the combined path.
 /// </summary>
 internal static string ResolveFolder(string id){if(!Guid.TryParseExact(id,"N",out var guid)||guid==Guid.Empty)throw new InvalidOperationException("Invalid registry backup identifier.");var folder=Path.Combine(RegistryBackupService.BackupRoot,id);CheckAncestors(folder);return folder;}
 /// <summary>
 /// Rechecks each stored field against what CreateBackupAsync writes. The id must match the folder
 /// name, hive and view must be the exact strings it stores, the key must stay under SOFTWARE\
 /// within 512 characters, and the hash must be 64 hex digits, the hex length of a 32-byte SHA-256.
 /// Any failure throws, and callers turn that into a warning or a failed result.
 /// </summary>
 internal static RegistryBackupRecord ReadRecord(string id){var recordPath=Path.Combine(ResolveFolder(id),"record.json");CheckAncestors(recordPath);using var stream=new FileStream(recordPath,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<=0||stream.Length>MaximumMetadataBytes)throw new IOException("Invalid metadata file size.");var record=JsonSerializer.Deserialize<RegistryBackupRecord>(stream)??throw new IOException("Registry backup metadata is invalid.");if(!string.Equals(record.Id,id,StringComparison.OrdinalIgnoreCase))throw new IOException("Backup identifier mismatch.");if(record.BackupFile!="registry-backup.reg")throw new IOException("Unexpected backup filename.");if(record.Hive is not("HKLM" or "HKCU"))throw new IOException("Invalid registry hive.");if(record.RegistryView is not("Registry32" or "Registry64"))throw new IOException("Invalid registry view.");if(string.IsNullOrWhiteSpace(record.ApplicationName)||string.IsNullOrWhiteSpace(record.ComputerName)||string.IsNullOrWhiteSpace(record.KeyPath))throw new IOException("Required metadata is missing.");if(!record.KeyPath.StartsWith(@"SOFTWARE\",StringComparison.OrdinalIgnoreCase)||record.KeyPath.Any(char.IsControl)||record.KeyPath.Length>512)throw new IOException("Unsupported registry metadata path.");if(record.Bytes<=0||record.Bytes>MaximumBackupBytes)throw new IOException("Invalid backup size metadata.");if(string.IsNullOrWhiteSpace(record.SHA256)||record.SHA256.Length!=64||!record.SHA256.All(Uri.IsHexDigit))throw new IOException("Invalid SHA256 metadata.");return record;}
 /// <summary>
 /// A missing root gives an empty inventory. A folder that fails ReadRecord or the size comparison
 /// adds a warning of the form "name: message" and is skipped instead of ending the scan. The
 /// 10,001st folder stops the loop with a single limit warning.
 /// </summary>
 public static RegistryBackupInventory LoadInventory(){var records=new List<RegistryBackupRecord>();var warnings=new List<string>();var root=RegistryBackupService.BackupRoot;if(!Directory.Exists(root))return new(records,warnings);CheckAncestors(root);var scanned=0;foreach(var folder in Directory.EnumerateDirectories(root)){if(++scanned>MaximumRecords){warnings.Add("Inventory inspection limit reached.");break;}var folderName=Path.GetFileName(folder);try{var record=ReadRecord(folderName);var backup=Path.Combine(folder,"registry-backup.reg");CheckAncestors(backup);var info=new FileInfo(backup);if(info.Length!=record.Bytes)throw new IOException("Backup size mismatch.");records.Add(record);}catch(Exception exception){warnings.Add(folderName+": "+exception.Message);}}return new(records.OrderByDescending(x=>x.CreatedAtUtc).ToList(),warnings);}
 /// <summary>
 /// sameComputer is set before the file checks, so a later failure still reports it. The reader
 /// uses leaveOpen so the stream survives its disposal, and Position is reset to 0 because the
 /// reader's buffer has consumed bytes past the header. Cancellation propagates, and any other
 /// exception becomes a result with IntegrityValid false. With a matching hash, the assessment
 /// depends only on the computer name.
 /// </summary>
 public static async Task<RegistryBackupVerification> VerifyAsync(string id,CancellationToken token){bool sameComputer=false;try{token.ThrowIfCancellationRequested();RegistryBackupRecord record=ReadRecord(id);sameComputer=string.Equals(record.ComputerName,Environment.MachineName,StringComparison.OrdinalIgnoreCase);var backup=Path.Combine(ResolveFolder(id),"registry-backup.reg");CheckAncestors(backup);using var stream=new FileStream(backup,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous);if(stream.Length!=record.Bytes||stream.Length>MaximumBackupBytes)throw new IOException("Backup size mismatch.");using(var reader=new StreamReader(stream,Encoding.Unicode,true,4096,true))if(await reader.ReadLineAsync(token)!="Windows Registry Editor Version 5.00")throw new IOException("Invalid registry export header.");stream.Position=0;using var sha=SHA256.Create();var integrity=string.Equals(Convert.ToHexString(await sha.ComputeHashAsync(stream,token)),record.SHA256,StringComparison.OrdinalIgnoreCase);return new(id,integrity,sameComputer,!integrity?"Backup hash mismatch. Recovery blocked.":sameComputer?"Backup integrity matches metadata. Restoration not authorized.":"Backup integrity matches, but computer name differs. Restoration blocked.");}catch(OperationCanceledException){throw;}catch(Exception exception){return new(id,false,sameComputer,"Verification failed: "+exception.Message);}}
}
public static class RegistryBackupService{
 const long MaximumBackupBytes=32L*1024*1024;
 /// <summary>
 /// Resolved from the local application data folder on every access, and both classes build their
 /// backup paths from it.
 /// </summary>
 public static string BackupRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvalor","TSI-Pro","RegistryBackups");
 static void CheckAncestors(string path){for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Filesystem links are not supported.");}}
 /// <summary>
 /// No segment after SOFTWARE may equal one of these names (compared without case), so shared
 /// system and policy keys cannot be selected.
 /// </summary>
 static readonly HashSet<string> ProtectedNames=new(StringComparer.OrdinalIgnoreCase){"Microsoft","Windows","Windows NT","Classes","Policies","Clients","RegisteredApplications","WOW6432Node","ODBC","Zenvalor","System","Security","SAM","Run","RunOnce","Services"};
 /// <summary>
 /// Allows only SOFTWARE\App or SOFTWARE\Pub\App. The last segment must equal the trimmed
 /// application name and, with three segments, the middle one must equal the trimmed publisher. For
 /// example, SOFTWARE\Pub\App passes with publisher Pub and name App. SOFTWARE\App\Extra fails
 /// because Extra is not the name, and SOFTWARE\Policies\App fails on the protected set.
 /// </summary>
 static void ValidateKey(string keyPath,string applicationName,string publisher){if(string.IsNullOrWhiteSpace(applicationName)||string.IsNullOrWhiteSpace(keyPath)||keyPath.Any(char.IsControl)||keyPath.Length>512)throw new InvalidOperationException("Invalid application registry key.");var parts=keyPath.Split('\\');if(parts.Length is<2 or>3||!string.Equals(parts[0],"SOFTWARE",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Only individual application software keys are supported.");foreach(var part in parts.Skip(1))if(string.IsNullOrWhiteSpace(part)||part is "."or".."||part.Contains('"')||ProtectedNames.Contains(part))throw new InvalidOperationException("Protected or unsupported registry key.");if(!string.Equals(parts[^1],applicationName.Trim(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Registry key does not match the application name.");if(parts.Length==3&&!string.Equals(parts[1],publisher.Trim(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Registry publisher does not match.");}
 public static async Task<RegistryBackupRecord> CreateBackupAsync(string applicationName,string publisher,RegistryHive hive,RegistryView view,string keyPath,CancellationToken token){token.ThrowIfCancellationRequested();
 // Refuses when WindowsRepairService.IsAdministrator returns true, then limits input to the two
 // hives and two explicit views that the record format and ReadRecord accept.
 if(WindowsRepairService.IsAdministrator())throw new InvalidOperationException("Run TSI PRO without elevation.");if(hive is not(RegistryHive.LocalMachine or RegistryHive.CurrentUser))throw new InvalidOperationException("Unsupported registry hive.");if(view is not(RegistryView.Registry32 or RegistryView.Registry64))throw new InvalidOperationException("Explicit registry view required.");if(view==RegistryView.Registry64&&!Environment.Is64BitOperatingSystem)throw new InvalidOperationException("64-bit registry view unavailable.");
 // Opens the key read-only only to confirm it exists in the requested view, before any folder is
 // created.
 ValidateKey(keyPath,applicationName,publisher);using(var baseKey=RegistryKey.OpenBaseKey(hive,view))using(var probe=baseKey.OpenSubKey(keyPath,false))if(probe is null)throw new InvalidOperationException("Registry key no longer exists.");
 // Each link check runs after its directory exists, because CheckAncestors needs existing paths.
 // The hive becomes HKLM or HKCU, which is the prefix reg.exe expects and the value ReadRecord
 // later insists on.
 var appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);CheckAncestors(appData);Directory.CreateDirectory(BackupRoot);CheckAncestors(BackupRoot);var id=Guid.NewGuid().ToString("N");string folder=Path.Combine(BackupRoot,id);Directory.CreateDirectory(folder);CheckAncestors(folder);string backup=Path.Combine(folder,"registry-backup.reg");string metadata=Path.Combine(folder,"record.json");var hiveName=hive==RegistryHive.LocalMachine?"HKLM":"HKCU";var registryKeyPath=hiveName+"\\"+keyPath;
 // On a 64-bit system, the 32-bit reg.exe in SysWOW64 exports the 32-bit view. A 32-bit process
 // reaches the 64-bit tool through Sysnative, which bypasses file system redirection. Otherwise
 // the system directory's own copy matches the view.
 string regPath;if(Environment.Is64BitOperatingSystem&&view==RegistryView.Registry32)regPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"SysWOW64","reg.exe");
 else if(Environment.Is64BitOperatingSystem&&!Environment.Is64BitProcess)regPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Sysnative","reg.exe");else regPath=Path.Combine(Environment.SystemDirectory,"reg.exe");
 // The folder was just created under a new identifier, so any file already at the export path
 // stops the run before reg.exe writes there.
 if(File.Exists(backup))throw new IOException("Unexpected existing backup file.");
 // ArgumentList passes the key and the file path as separate arguments, so spaces in either need
 // no quoting.
 var start=new System.Diagnostics.ProcessStartInfo{FileName=regPath,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,WorkingDirectory=Environment.SystemDirectory};start.ArgumentList.Add("export");start.ArgumentList.Add(registryKeyPath);start.ArgumentList.Add(backup);
 // Both output pipes are drained before waiting, so a full pipe cannot stall reg.exe. The wait
 // ends after 60 seconds or on the caller's token; either way the process is killed and awaited
 // before the cancellation is rethrown.
 using var process=System.Diagnostics.Process.Start(start)??throw new InvalidOperationException("Registry export could not start.");var stdoutTask=process.StandardOutput.ReadToEndAsync();var stderrTask=process.StandardError.ReadToEndAsync();using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(60));try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill();await process.WaitForExitAsync();throw;}await stdoutTask.WaitAsync(TimeSpan.FromSeconds(5));string stderr=await stderrTask.WaitAsync(TimeSpan.FromSeconds(5));
 // A nonzero exit code puts reg.exe's error text into the exception message.
 if(process.ExitCode!=0)throw new InvalidOperationException("Registry export failed: "+process.ExitCode+" "+stderr);
 // The export is checked before hashing: it must be nonempty, at most 32 MiB, and start with the
 // registry export header, read as UTF-16 unless a byte-order mark says otherwise.
 CheckAncestors(backup);using(var guard=new FileStream(backup,FileMode.Open,FileAccess.Read,FileShare.Read)){if(guard.Length<=0||guard.Length>MaximumBackupBytes)throw new IOException("Unexpected registry backup size.");using(var reader=new StreamReader(guard,Encoding.Unicode,true,4096,true)){if(await reader.ReadLineAsync(token)!="Windows Registry Editor Version 5.00")throw new IOException("Invalid registry backup header.");}
 // Rewinds for the same buffered-reader reason as VerifyAsync. The hex string is uppercase, and
 // VerifyAsync compares it without regard to case.
 guard.Position=0;using var sha=SHA256.Create();var sha256=Convert.ToHexString(await sha.ComputeHashAsync(guard,token));
 // view.ToString() yields Registry32 or Registry64, as ReadRecord requires, and Bytes is the
 // length LoadInventory compares. CreateNew throws if record.json already exists, and Flush(true)
 // pushes the bytes to disk before the record is returned.
 var record=new RegistryBackupRecord(id,applicationName,hiveName,view.ToString(),keyPath,"registry-backup.reg",sha256,guard.Length,DateTime.UtcNow,Environment.MachineName,"Backup created - ownership unverified");var json=JsonSerializer.Serialize(record,new JsonSerializerOptions{WriteIndented=true});using var output=new FileStream(metadata,FileMode.CreateNew,FileAccess.Write,FileShare.None);var bytes=Encoding.UTF8.GetBytes(json);await output.WriteAsync(bytes.AsMemory(),token);output.Flush(true);return record;}
 }
}
