/*
 * Makes a verified backup copy of one file without touching the original. The source path is
 * validated and resolved, and a fresh folder named by a new GUID is created under the quarantine
 * root. The file is hashed, copied to recovery.bin, read back and re-hashed, then its record is
 * written to record.json and parsed back for comparison. The record is returned only when hashes,
 * size and the re-read fields match. Any failure propagates as an exception, and the folder
 * created for that call stays on disk.
 */
using System;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text.Json;using System.Threading;using System.Threading.Tasks;
namespace ValsaNex.Services;
/// <summary>
/// Written as record.json beside the copy and returned to the caller. StoredFile names the copy
/// relative to the folder named by Id.
/// </summary>
public sealed class QuarantineRecord
{
 public string Id{get;set;}="";public string ApplicationName{get;set;}="";public string OriginalPath{get;set;}="";public string StoredFile{get;set;}="";public string SHA256{get;set;}="";public long Bytes{get;set;}public DateTime CreatedAt{get;set;}public DateTime OriginalLastWriteTimeUtc{get;set;}public string Status{get;set;}="Recovery copy created - source retained";
}
/// <summary>Creates a verified recovery copy. Never deletes or moves the original file.</summary>
public static class LeftoverQuarantineService
{
 const long MaximumFileSize=512L*1024*1024;
 public static string QuarantineRoot=>Path.Combine(ApplicationStorageService.DataRoot,"Quarantine");
 /// <summary>
 /// Strict containment: the root itself does not match, and path must already be normalized.
 /// </summary>
 static bool Within(string path,string root){return path.StartsWith(root.TrimEnd('\\')+'\\',StringComparison.OrdinalIgnoreCase);}
 static void CheckAncestors(string path){for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Filesystem links are not supported.");}
 static string ValidateSource(string value)
 {
  // Only the "X:\..." form passes. This rules out relative and UNC paths, forward slashes, a colon
  // after the drive (an alternate data stream) and bare drive roots shorter than four characters.
  if(string.IsNullOrWhiteSpace(value)||value.Length<4||!char.IsAsciiLetter(value[0])||value[1]!=':'||value[2]!='\\'||value.Contains('/')||value[2..].Contains(':')||value.Any(char.IsControl))throw new InvalidOperationException("A normal absolute local path is required.");
  // Windows strips trailing dots and spaces from names, so such segments could resolve to a
  // different file than the text names.
  foreach(var part in value[3..].Split('\\',StringSplitOptions.RemoveEmptyEntries))if(part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" "))throw new InvalidOperationException("Non-canonical path rejected.");
  var path=Path.GetFullPath(value);
  var root=Path.GetPathRoot(path)??throw new InvalidOperationException("Invalid drive root.");
  if(new DriveInfo(root).DriveType!=DriveType.Fixed)throw new InvalidOperationException("Only fixed local drives are supported.");
  // Existence is tested first because CheckAncestors calls GetAttributes, which throws on a
  // missing path.
  if(!File.Exists(path))throw new FileNotFoundException("Selected file no longer exists.");
  CheckAncestors(path);
  var programRoots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)};
  if(!programRoots.Any(x=>!string.IsNullOrWhiteSpace(x)&&Within(path,Path.GetFullPath(x))))throw new InvalidOperationException("This initial recovery engine supports Program Files locations only.");
  foreach(var programRoot in programRoots)if(!string.IsNullOrWhiteSpace(programRoot))foreach(var sharedRoot in new[]{Path.Combine(programRoot,"Common Files"),Path.Combine(programRoot,"WindowsApps"),Path.Combine(programRoot,"ModifiableWindowsApps")})if(Within(path,sharedRoot))throw new InvalidOperationException("Shared and protected locations are excluded.");
  if(Within(path,AppContext.BaseDirectory)||Within(path,ApplicationStorageService.DataRoot))throw new InvalidOperationException("TSI PRO application and data files are protected.");
  var attributes=File.GetAttributes(path);
  // ReadOnly is not in this set, so read-only sources are accepted. The source is only opened for
  // reading.
  const FileAttributes blocked=FileAttributes.System|FileAttributes.Directory|FileAttributes.ReparsePoint|FileAttributes.Offline|FileAttributes.Encrypted;
  if((attributes&blocked)!=0)throw new InvalidOperationException("Protected or unsupported file attributes.");
  if(!(new[]{".log",".tmp",".cache"}).Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase))throw new InvalidOperationException("Initial recovery policy supports LOG, TMP and CACHE files only.");
  return path;
 }
 /// <summary>
 /// Hashes from the stream's current position to its end and returns 64 uppercase hex characters,
 /// so a stream must be rewound before it is reused.
 /// </summary>
 static async Task<string> HashAsync(Stream stream,CancellationToken token){using var sha=SHA256.Create();return Convert.ToHexString(await sha.ComputeHashAsync(stream,token));}
 public static async Task<QuarantineRecord> CreateRecoveryCopyAsync(string applicationName,string originalPath,CancellationToken token)
 {
  if(string.IsNullOrWhiteSpace(applicationName))throw new InvalidOperationException("Application identity is required.");
  var source=ValidateSource(originalPath);
  var dataRoot=Path.GetFullPath(ApplicationStorageService.DataRoot);CheckAncestors(dataRoot);
  // Each folder is created before its ancestors are checked because GetAttributes needs the path
  // to exist.
  var root=Path.GetFullPath(QuarantineRoot);Directory.CreateDirectory(root);CheckAncestors(root);
  var id=Guid.NewGuid().ToString("N");var dir=Path.Combine(root,id);Directory.CreateDirectory(dir);CheckAncestors(dir);
  var stored=Path.Combine(dir,"recovery.bin");var metadata=Path.Combine(dir,"record.json");
  try
  {
   // FileShare.Read lets others read but not write while this handle is open. The bytes hashed and
   // the bytes copied therefore come from the same content.
   await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous);
   if(input.Length>MaximumFileSize)throw new InvalidOperationException("File exceeds the 512 MiB recovery limit.");
   var free=new DriveInfo(Path.GetPathRoot(dir)??throw new InvalidOperationException("Invalid recovery drive.")).AvailableFreeSpace;
   // Keeps 16 MiB of headroom: a 100 MiB file needs at least 116 MiB (121,634,816 bytes) free on
   // the quarantine drive.
   if(free<input.Length+16L*1024*1024)throw new IOException("Insufficient recovery storage.");
   var size=input.Length;var lastWrite=File.GetLastWriteTimeUtc(source);
   // Hashing leaves the stream at its end, so Position is reset to 0; without this the copy would
   // write nothing.
   var originalHash=await HashAsync(input,token);input.Position=0;
   // CreateNew throws if recovery.bin already exists. Flush(true) pushes the data to disk before
   // the copy is reopened for verification.
   await using(var output=new FileStream(stored,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous)){await input.CopyToAsync(output,65536,token);await output.FlushAsync(token);output.Flush(true);}
   string storedHash;
   await using(var output=new FileStream(stored,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous))
   {
    storedHash=await HashAsync(output,token);if(output.Length!=size)throw new IOException("Recovery size verification failed.");
   }
   if(!string.Equals(originalHash,storedHash,StringComparison.Ordinal))throw new IOException("Recovery SHA-256 verification failed.");
   var record=new QuarantineRecord{Id=id,ApplicationName=applicationName,OriginalPath=source,StoredFile="recovery.bin",SHA256=storedHash,Bytes=size,CreatedAt=DateTime.UtcNow,OriginalLastWriteTimeUtc=lastWrite};
   await using(var metaOutput=new FileStream(metadata,FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {
    await JsonSerializer.SerializeAsync(metaOutput,record,new JsonSerializerOptions{WriteIndented=true},token);
    await metaOutput.FlushAsync(token);metaOutput.Flush(true);
   }
   // Reading the file back proves that the JSON on disk parses and still holds this Id, hash and
   // source path.
   var loaded=JsonSerializer.Deserialize<QuarantineRecord>(await File.ReadAllTextAsync(metadata,token));
   if(loaded is null||loaded.Id!=id||loaded.SHA256!=storedHash||loaded.OriginalPath!=source)throw new IOException("Recovery metadata verification failed.");
   return record;
  }
  catch{throw;}
 }
}
