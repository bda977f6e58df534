/*
 * Decides whether one file may be offered for cleaning by running an ordered chain of checks, each
 * of which throws on failure, and turning any exception raised inside Evaluate into a negative
 * result that carries the message. Text-only checks on both paths, Program Files containment and
 * the protected-folder list run before the file system is touched. Existence, link, attribute and
 * size checks follow. Nothing is changed on disk.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
namespace ValsaNex.Services;
/// <summary>Preliminary bounded filter only; never deletes and never proves a file is residue.</summary>
public static class LeftoverCleaningEligibilityService
{
 const long MaximumFileSize=512L*1024*1024;
 static readonly HashSet<string> AllowedExtensions=new(StringComparer.OrdinalIgnoreCase){".log",".tmp",".cache"};
 /// <summary>
 /// The trailing separator keeps sibling names from matching. With "C:\Program Files" the prefix is
 /// "C:\Program Files\", so "C:\Program Files\App" is inside, while "C:\Program FilesX\a.log" and
 /// the folder itself are not. Only the directory is normalized here, so path must already be full.
 /// </summary>
 static bool IsInside(string path,string directory){var r=Path.GetFullPath(directory).TrimEnd('\\')+@"\";return path.StartsWith(r,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Also true when path equals the folder, ignoring trailing backslashes and case.
 /// </summary>
 static bool IsSameOrInside(string path,string directory){var r=Path.GetFullPath(directory).TrimEnd('\\');return string.Equals(path.TrimEnd('\\'),r,StringComparison.OrdinalIgnoreCase)||IsInside(path,r);}
 /// <summary>
 /// Walks from path up through each parent until GetDirectoryName returns null at the drive root,
 /// so "C:\A\b.log" checks "C:\A\b.log", "C:\A" and "C:\". A missing entry makes GetAttributes
 /// throw.
 /// </summary>
 static void CheckAncestors(string path){for(string?c=path;!string.IsNullOrEmpty(c);c=Path.GetDirectoryName(c))if((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Filesystem link detected.");}
 static string ValidatePath(string path)
 {
  if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\")||path.Any(char.IsControl))throw new InvalidOperationException("A standard local absolute path is required.");
  // A colon after the root would name an alternate data stream. Windows drops trailing dots and
  // spaces from names, so such segments could reach a different file than the text shows.
  var root=Path.GetPathRoot(path)??throw new InvalidOperationException("Invalid drive.");if(path[root.Length..].Contains(':'))throw new InvalidOperationException("Alternate data streams are not supported.");foreach(var part in path[root.Length..].Split('\\','/'))if(part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" "))throw new InvalidOperationException("Unsafe path component.");
  var full=Path.GetFullPath(path);if(new DriveInfo(root).DriveType!=DriveType.Fixed)throw new InvalidOperationException("Only fixed local drives are supported.");return full;
 }
 public static CleaningEligibilityResult Evaluate(string candidate,string installationDirectory)
 {
  try
  {
   var path=ValidatePath(candidate);
   var installRoot=ValidatePath(installationDirectory);
   var programRoots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   // IsInside is strict, so a Program Files folder itself is rejected as an installation
   // directory.
   if(!programRoots.Any(root=>IsInside(installRoot,root)))throw new InvalidOperationException("Installation directory is outside supported Program Files locations.");
   if(!IsInside(path,installRoot))throw new InvalidOperationException("File is outside the installation directory.");
   var protectedRoots=new List<string>{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),AppContext.BaseDirectory,ApplicationStorageService.DataRoot};
   foreach(var root in programRoots){protectedRoots.Add(Path.Combine(root,"Common Files"));protectedRoots.Add(Path.Combine(root,"WindowsApps"));protectedRoots.Add(Path.Combine(root,"ModifiableWindowsApps"));}
   // Each protected root is tested against both the file and the installation directory, and
   // equality counts as a match.
   foreach(var protectedRoot in protectedRoots)if(!string.IsNullOrWhiteSpace(protectedRoot)&&(IsSameOrInside(path,protectedRoot)||IsSameOrInside(installRoot,protectedRoot)))throw new InvalidOperationException("Protected directory.");
   if(!AllowedExtensions.Contains(Path.GetExtension(path)))throw new InvalidOperationException("File extension is not eligible.");
   if(!Directory.Exists(installRoot))throw new DirectoryNotFoundException("Installation directory is unavailable.");
   if(!File.Exists(path))throw new FileNotFoundException("Candidate file is unavailable.");
   // Runs after the existence checks because GetAttributes throws on a missing path.
   CheckAncestors(installRoot);CheckAncestors(path);
   var attributes=File.GetAttributes(path);
   const FileAttributes blocked=FileAttributes.ReadOnly|FileAttributes.System|FileAttributes.Directory|FileAttributes.ReparsePoint|FileAttributes.Offline|FileAttributes.Encrypted;
   if((attributes&blocked)!=0)throw new InvalidOperationException("Protected or unsupported file attributes.");
   var length=new FileInfo(path).Length;
   // 512 MiB is 536,870,912 bytes. A file of exactly that size passes because the test is strictly
   // greater.
   if(length>MaximumFileSize)throw new InvalidOperationException("File exceeds the review size limit.");
   return new(true,path,length,"Preliminary candidate only. Ownership, uninstall identity and recovery verification still required.");
  }
  catch(Exception ex){return new(false,candidate,0,ex.Message);}
 }
}
