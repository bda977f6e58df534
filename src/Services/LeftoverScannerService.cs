/*
 * Lists the contents of one installation folder without modifying anything. It returns each file
 * and folder that passes the boundary and link checks with a fixed review note, plus warnings and
 * a Complete flag. The root is validated as text, rejected if it overlaps a protected or shared
 * folder in either direction, and required to lie strictly inside Program Files before traversal
 * starts. Traversal is depth-first on an explicit stack, capped at 10,000 entries and 12 levels.
 * Inside the loop, per-entry and per-folder errors become warnings and clear Complete, while
 * cancellation is rethrown.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Threading;
namespace ValsaNex.Services;
/// <summary>
/// Bytes is 0 for directories. Assessment is one of two fixed strings.
/// </summary>
public sealed record LeftoverScanResult(string Path,string Type,long Bytes,string Assessment);
public sealed record LeftoverScanReport(List<LeftoverScanResult> Items,List<string> Warnings,bool Complete);
/// <summary>Read-only traversal constrained by protected-path policy.</summary>
public static class LeftoverScannerService
{
 const int MaximumEntries=10000,MaximumDepth=12;
 static bool Within(string path,string root){var prefix=root.TrimEnd('\\')+'\\';return path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase);}
 static bool IsSameOrWithin(string path,string root){return string.Equals(path.TrimEnd('\\'),root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||Within(path,root);}
 static string ValidatePath(string value)
 {
  if(string.IsNullOrWhiteSpace(value)||value.Length<4||!char.IsAsciiLetter(value[0])||value[1]!=':'||value[2]!='\\'||value.Contains('/')||value[2..].Contains(':')||value.Any(char.IsControl))throw new InvalidOperationException("A normal absolute local path is required.");
  foreach(var p in value[3..].Split('\\',StringSplitOptions.RemoveEmptyEntries))if(p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" "))throw new InvalidOperationException("Non-canonical path rejected.");
  // The trailing backslash is removed so that later equality and prefix tests compare one form.
  var full=Path.GetFullPath(value).TrimEnd('\\');
  var root=Path.GetPathRoot(full)??throw new InvalidOperationException("Invalid drive root.");
  // A path that normalizes to the bare drive is refused even though it passed the length test
  // above.
  if(string.Equals(full,root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Drive root is protected.");
  if(new DriveInfo(root).DriveType!=DriveType.Fixed)throw new InvalidOperationException("Only fixed local drives are supported.");
  return full;
 }
 /// <summary>
 /// GetAttributes throws on missing or inaccessible paths. Inside the scan loop that throw is
 /// caught and recorded as a warning.
 /// </summary>
 static bool SafeAttributes(string path,out FileAttributes attributes)
 {
  attributes=File.GetAttributes(path);
  // Mandatory fail-closed behaviour for links/junctions/reparse points.
  return (attributes&FileAttributes.ReparsePoint)==0;
 }
 static void CheckAncestors(string path){for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if(!SafeAttributes(current,out _))throw new InvalidOperationException("Filesystem link detected: "+current);}
 public static LeftoverScanReport Scan(string applicationName,string installLocation,CancellationToken cancellationToken)
 {
  var items=new List<LeftoverScanResult>();var warnings=new List<string>();
  if(string.IsNullOrWhiteSpace(applicationName))throw new InvalidOperationException("Application identity is required.");
  var root=ValidatePath(installLocation);

  var protectedRoots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),AppContext.BaseDirectory};
  foreach(var p in protectedRoots)
   if(!string.IsNullOrWhiteSpace(p))
   {
    var pr=Path.GetFullPath(p).TrimEnd('\\');
    // Checking both directions also rejects a root that contains a protected folder, such as a
    // parent of the user profile.
    if(IsSameOrWithin(root,pr)||IsSameOrWithin(pr,root))throw new InvalidOperationException("Protected or shared location: "+root);
   }

  var programRoots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)};
  // Within is strict, so a Program Files folder itself is refused.
  if(!programRoots.Any(programRoot=>!string.IsNullOrWhiteSpace(programRoot)&&Within(root,Path.GetFullPath(programRoot))))throw new InvalidOperationException("Initial scanner supports application-specific Program Files locations only.");

  foreach(var prog in programRoots)
   if(!string.IsNullOrWhiteSpace(prog))
   {
    var commonFiles=Path.Combine(prog,"Common Files");
    var windowsApps=Path.Combine(prog,"WindowsApps");
    foreach(var shared in new[]{commonFiles,windowsApps})
     if(IsSameOrWithin(root,shared)||IsSameOrWithin(shared,root))throw new InvalidOperationException("Shared application components are protected.");
   }

  // An absent root yields an incomplete report rather than an exception.
  if(!Directory.Exists(root)){warnings.Add("Registered directory is absent or inaccessible.");return new(items,warnings,false);}
  CheckAncestors(root);
  var pending=new Stack<(string Path,int Depth)>();pending.Push((root,0));int count=0;var complete=true;
  while(pending.Count>0)
  {
   cancellationToken.ThrowIfCancellationRequested();var current=pending.Pop();
   try
   {
    // Folders are checked again when popped, so a link that appears after the push is still
    // refused.
    CheckAncestors(current.Path);
    foreach(var entry in Directory.EnumerateFileSystemEntries(current.Path))
    {
     cancellationToken.ThrowIfCancellationRequested();
     // The count includes entries that are later skipped. On the 10,001st entry, the results
     // gathered so far are returned with Complete false.
     if(++count>MaximumEntries){warnings.Add("Maximum scan entry limit reached.");return new(items,warnings,false);}
     try
     {
      var full=Path.GetFullPath(entry);
      // Guards against an enumerated name resolving outside the root after normalization.
      if(!Within(full,root)){complete=false;warnings.Add("Outside scan boundary: "+full);continue;}
      CheckAncestors(full);
      FileAttributes attributes;
      if(!SafeAttributes(full,out attributes)){complete=false;warnings.Add("Filesystem link skipped: "+full);continue;}
      if((attributes&FileAttributes.Directory)!=0)
      {
       items.Add(new(full,"Directory",0,"Manual review required"));
       // The root has depth 0, so a folder popped at depth 12 still has its entries listed. Its
       // subfolders, however, are only recorded and never entered.
       if(current.Depth<MaximumDepth)pending.Push((full,current.Depth+1));else {complete=false;warnings.Add("Maximum scan depth reached: "+full);}
      }
      else
      {
       var length=new FileInfo(full).Length;
       items.Add(new(full,"File",length,"Potential residue - review required"));
      }
     }
     catch(Exception nested){complete=false;warnings.Add($"{entry}: {nested.Message}");}
    }
   }
   catch(OperationCanceledException){throw;}
   catch(Exception ex){complete=false;warnings.Add($"{current.Path}: {ex.Message}");}
  }
  // Complete stays true only if no folder or entry inside the loop raised a warning.
  return new(items,warnings,complete);
 }
}
