/*
 * Builds, in code, the professional uninstaller opened from the main window. It lists the
 * applications registered under the Uninstall keys of both hives and views, and removes a selected
 * Windows Installer application in three steps: a verified backup of the application's own
 * SOFTWARE key through RegistryBackupService, removal through BatchUninstallExecutionService,
 * which rechecks the MSI identity and confirms the removal, and a read-only leftover scan of the
 * registered install folder. The scan results, with each file's cleaning eligibility, open in the
 * leftover manager once the operation lease is released. The batch uninstaller opens from here.
 * Operations take the global operation lease, disable the window and are recorded in history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ValsaNex.Services;

namespace ValsaNex.Views;

/// <summary>
/// Two guards keep operations from overlapping: the window's own busy flag and the lease from
/// GlobalOperationManager. Both are taken before registry work starts and released before a child
/// window opens.
/// </summary>
public sealed class ProfessionalUninstallerWindow:Window
{
 private readonly DataGrid applications=new();
 private readonly TextBox search=new(),output=new();
 /// <summary>
 /// Holds the full sorted inventory from the last reload; the grid only ever shows a filtered copy
 /// of it.
 /// </summary>
 private List<InstalledApplication> installed=[];
 /// <summary>
 /// True while an operation runs; it blocks button actions, new operations and closing the window.
 /// </summary>
 private bool busy;

 public ProfessionalUninstallerWindow()
 {
  Title=Local("ZENVALOR - Professional Uninstaller","ZENVALOR - Desinstalador profesional");Width=1250;Height=850;MinWidth=750;MinHeight=550;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Colour("#111722");Foreground=Brushes.White;
  var root=new DockPanel{Margin=new Thickness(22),LastChildFill=true};
  var header=new StackPanel();
  header.Children.Add(new TextBlock{Text="ZENVALOR",FontSize=30,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
  header.Children.Add(new TextBlock{Text="SOFTWARE INSTALLER PRO",Foreground=Colour("#9CAEC6")});
  header.Children.Add(new TextBlock{Text=Local("Professional Uninstaller","Desinstalador profesional"),FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,15,0,8)});
  header.Children.Add(new TextBlock{Text=Local("Windows Installer applications are removed after a registry backup, then their install folder is scanned for leftovers. Nothing is deleted automatically.","Las aplicaciones de Windows Installer se eliminan tras una copia del registro y luego se buscan residuos. No se elimina nada automaticamente."),Foreground=Colour("#9CAEC6"),TextWrapping=TextWrapping.Wrap});
  search.Background=Colour("#202C3E");search.Foreground=Brushes.White;search.BorderBrush=Colour("#35445B");search.Padding=new Thickness(9);search.Margin=new Thickness(0,12,0,0);search.ToolTip=Local("Search name or publisher","Buscar nombre o editor");
  // Each keystroke refilters the list already in memory; the registry is not read again.
  search.TextChanged+=(_,_)=>ApplyFilter();header.Children.Add(search);
  var actions=new WrapPanel{Margin=new Thickness(0,10,0,5)};
  Button(actions,Local("Refresh applications","Actualizar aplicaciones"),()=>RunOperationAsync("Installed Applications Inventory",ReloadAsync));
  Button(actions,Local("Uninstall selected","Desinstalar seleccionada"),UninstallSelectedAsync,true);
  // The batch uninstaller opens only when no global operation holds the lease; otherwise the click
  // does nothing and shows no message.
  Button(actions,Local("Batch uninstaller","Desinstalador multiple"),()=>{if(!GlobalOperationManager.IsBusy)new BatchUninstallerWindow{Owner=this}.ShowDialog();return Task.CompletedTask;});
  Button(actions,Local("Close","Cerrar"),()=>{Close();return Task.CompletedTask;});
  header.Children.Add(actions);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var footer=new StackPanel();
  output.IsReadOnly=true;output.Background=Colour("#0D121C");output.Foreground=Colour("#DCE7F5");output.FontFamily=new FontFamily("Consolas");output.FontSize=12;output.Height=170;output.Padding=new Thickness(10);output.TextWrapping=TextWrapping.Wrap;output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
  footer.Children.Add(output);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
  applications.AutoGenerateColumns=false;applications.IsReadOnly=true;applications.CanUserAddRows=false;applications.SelectionMode=DataGridSelectionMode.Single;applications.Margin=new Thickness(0,8,0,12);
  Column(Local("Application","Aplicacion"),nameof(InstalledApplication.Name),300);Column(Local("Publisher","Editor"),nameof(InstalledApplication.Publisher),200);Column(Local("Version","Version"),nameof(InstalledApplication.Version),110);Column(Local("Type","Tipo"),nameof(InstalledApplication.Type),60);Column(Local("Scope","Ambito"),nameof(InstalledApplication.Scope),80);Column(Local("Location","Ubicacion"),nameof(InstalledApplication.Location),400);
  root.Children.Add(applications);Content=root;
  // Closing is refused while busy, so the window cannot go away in the middle of a backup or
  // removal.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
  // The first inventory goes through the same lease, history and busy path as the Refresh button.
  Loaded+=async(_,_)=>await RunOperationAsync("Installed Applications Inventory",ReloadAsync);
 }

 private void Column(string title,string property,double width)=>applications.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property),Width=new DataGridLength(width)});

 private void Button(WrapPanel panel,string title,Func<Task> action,bool primary=false)
 {
  var button=new Button{Content=title,Background=Colour(primary?"#E5BC66":"#293548"),Foreground=primary?Brushes.Black:Brushes.White,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,0,8,8)};
  // Exceptions from an action are written to the log, so none escape the async event handler.
  button.Click+=async(_,_)=>{if(busy)return;try{await action();}catch(Exception ex){Append("[ERROR] "+ex.Message);}};
  panel.Children.Add(button);
 }

 private void Append(string message){output.AppendText($"[{DateTime.Now:HH:mm:ss}] "+message+Environment.NewLine);output.ScrollToEnd();}

 private void ApplyFilter()
 {
  string query=search.Text.Trim();
  // An empty query keeps every row, since Contains with an empty string is true; matching ignores
  // case and covers name and publisher.
  applications.ItemsSource=installed.Where(x=>x.Name.Contains(query,StringComparison.OrdinalIgnoreCase)||x.Publisher.Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
 }

 /// <summary>
 /// Reads every named, visible, top-level entry with the batch service's key path and value reader,
 /// so an MSI entry compares equal with that service's own reading of it. The current-user hive is shared by
 /// both views, so it is read once.
 /// </summary>
 private static List<InstalledApplication> LoadApplications(List<string> warnings)
 {
  var found=new List<InstalledApplication>();
  foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})
   foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})
   {
    // Which hive and view pairs to skip is decided by BatchUninstallerService, so both classes
    // read the same set of entries.
    if(BatchUninstallerService.SkipsContext(hive,view))continue;
    try
    {
     // A view with no Uninstall root is passed over without a warning.
     using var baseKey=RegistryKey.OpenBaseKey(hive,view);using var root=baseKey.OpenSubKey(BatchUninstallerService.UninstallRoot,false);if(root is null)continue;
     foreach(var name in root.GetSubKeyNames())
     {
      // Each entry has its own try, so one unreadable key adds a warning and the remaining entries
      // still load.
      try
      {
       using var entry=root.OpenSubKey(name,false);if(entry is null)continue;
       string display=BatchUninstallerService.ReadText(entry,"DisplayName");
       // SystemComponent hides an entry only when it is stored as a nonzero integer; a value of
       // any other registry type leaves the entry listed.
       if(string.IsNullOrWhiteSpace(display)||entry.GetValue("SystemComponent") is int system&&system!=0||!string.IsNullOrWhiteSpace(BatchUninstallerService.ReadText(entry,"ParentKeyName")))continue;
       // An entry counts as MSI only if WindowsInstaller is the integer 1 and the subkey name
       // parses as a braced GUID; every other entry is labelled EXE.
       bool msi=entry.GetValue("WindowsInstaller") is int installer&&installer==1&&Guid.TryParseExact(name,"B",out _);
       // The product code is re-parsed and written back in upper-case braced form, while
       // RegistryKey keeps the subkey name as it was read. Location loses surrounding spaces and
       // quotes, so "\"D:\\Tools\\App\" " becomes D:\Tools\App.
       found.Add(new InstalledApplication{Name=display,Publisher=BatchUninstallerService.ReadText(entry,"Publisher"),Version=BatchUninstallerService.ReadText(entry,"DisplayVersion"),Location=BatchUninstallerService.ReadText(entry,"InstallLocation").Trim().Trim('"'),Type=msi?"MSI":"EXE",Scope=hive==RegistryHive.LocalMachine?"Machine":"User",Hive=hive,View=view,ProductCode=msi?Guid.ParseExact(name,"B").ToString("B").ToUpperInvariant():"",RegistryKey=BatchUninstallerService.UninstallRoot+"\\"+name});
      }
      catch(Exception ex){warnings.Add($"{hive}/{view}/{name}: {ex.Message}");}
     }
    }
    catch(Exception ex){warnings.Add($"{hive}/{view}: {ex.Message}");}
   }
  // The combined list from all contexts is sorted by name without regard to case.
  return found.OrderBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).ToList();
 }

 private async Task ReloadAsync()
 {
  var warnings=new List<string>();
  // LoadApplications runs on a pool thread and fills warnings there; the list is read only after
  // the await. ApplyFilter then reapplies whatever is in the search box.
  installed=await Task.Run(()=>LoadApplications(warnings));ApplyFilter();
  Append(Local("Installed applications: ","Aplicaciones instaladas: ")+installed.Count);
  // At most the first 100 warnings are logged; the count above includes every application that was
  // found.
  foreach(var warning in warnings.Take(100))Append("[WARNING] "+warning);
 }

 /// <summary>
 /// Backs up SOFTWARE\Publisher\Name or SOFTWARE\Name, whichever exists first in the application's
 /// hive and view, and verifies the backup. When no such key exists there is nothing to back up.
 /// When the backup fails, removal goes on only if the technician says so.
 /// </summary>
 private async Task BackupRegistryAsync(InstalledApplication application,CancellationToken token)
 {
  string name=application.Name.Trim(),publisher=application.Publisher.Trim();
  // With a blank publisher only SOFTWARE\Name is tried. With publisher "Acme" and name "Tool",
  // SOFTWARE\Acme\Tool is probed before SOFTWARE\Tool.
  var keys=publisher.Length>0?new[]{$@"SOFTWARE\{publisher}\{name}",$@"SOFTWARE\{name}"}:new[]{$@"SOFTWARE\{name}"};
  string? key;
  using(var baseKey=RegistryKey.OpenBaseKey(application.Hive,application.View))
   key=keys.FirstOrDefault(path=>{using var probe=baseKey.OpenSubKey(path,false);return probe is not null;});
  if(key is null){Append(Local("No application registry key under SOFTWARE. Registry backup not needed.","Sin clave de la aplicacion en SOFTWARE. No se necesita copia del registro."));return;}
  try
  {
   // Backup and verification run on pool threads so the window stays responsive; both observe the
   // shared 30-minute token.
   var record=await Task.Run(()=>RegistryBackupService.CreateBackupAsync(name,publisher,application.Hive,application.View,key,token));
   var verification=await Task.Run(()=>RegistryBackupInventoryService.VerifyAsync(record.Id,token));
   Append("[OK] Registry backup: "+application.Hive+"\\"+key);Append("Backup ID: "+record.Id);Append(verification.Assessment);
   // A backup that was written but fails verification lands in the catch below and gets the same
   // prompt as a backup that could not be made.
   if(!verification.IntegrityValid)throw new InvalidOperationException("New backup integrity verification failed.");
  }
  catch(Exception ex) when(ex is not OperationCanceledException)
  {
   Append("[BACKUP] "+ex.Message);
   // The dialog defaults to No, and any answer other than Yes throws. UninstallSelectedAsync
   // records that as a failed status, and the removal never runs.
   if(MessageBox.Show(this,Local("The registry backup failed:","La copia del registro fallo:")+"\n"+ex.Message+"\n\n"+Local("Uninstall without a registry backup?","Desinstalar sin copia del registro?"),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)
    throw new InvalidOperationException(Local("Uninstallation cancelled: no registry backup.","Desinstalacion cancelada: sin copia del registro."));
  }
 }

 private async Task UninstallSelectedAsync()
 {
  // Also checked here because the method must refuse to start while another window holds a global
  // operation.
  if(busy||GlobalOperationManager.IsBusy)return;
  if(applications.SelectedItem is not InstalledApplication application){Append(Local("Select an application first.","Seleccione una aplicacion primero."));return;}
  // EXE entries are turned away before any confirmation, lease or backup.
  if(application.Type!="MSI"){Append(Local("Only Windows Installer (MSI) applications are removed here. Use Windows Settings for this application.","Solo se eliminan aqui aplicaciones de Windows Installer (MSI). Use Configuracion de Windows para esta aplicacion."));return;}
  var confirmation=Local("Uninstall this application? A registry backup is made first. Save your work before continuing.","Desinstalar esta aplicacion? Primero se crea una copia del registro. Guarde su trabajo antes de continuar.")+"\n\n"+application.Name+"\n"+application.Publisher+"\n"+application.Version+"\n"+application.ProductCode;
  if(MessageBox.Show(this,confirmation,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  LeftoverScanReport? report=null;List<LeftoverReviewItem> leftovers=[];bool removalVerified=false;
  // A null lease means another operation holds it; the method then returns without logging
  // anything.
  using(var lease=GlobalOperationManager.TryAcquire("Professional Uninstallation"))
  {
   if(lease is null)return;
   // Status starts as Failed and exitCode as null, so an exception before removal is recorded as a
   // failure with no exit code.
   busy=true;IsEnabled=false;var started=DateTime.UtcNow;int? exitCode=null;string status="Failed";
   try
   {
    // One 30-minute budget covers backup, removal and leftover scan together; when it runs out, an
    // OperationCanceledException aborts whichever step is running.
    using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(30));
    Append("--------------------");Append(application.Name);
    await BackupRegistryAsync(application,timeout.Token);
    // The registry path for removal is rebuilt from the normalized product code instead of taken
    // from the listed entry's RegistryKey.
    var candidate=new BatchUninstallCandidate(application.Name,application.Publisher,application.Version,application.ProductCode,application.Hive,application.View,BatchUninstallerService.UninstallRoot+"\\"+application.ProductCode);
    var removal=await Task.Run(()=>BatchUninstallExecutionService.ExecuteOneAsync(candidate,timeout.Token));
    exitCode=removal.ExitCode;status=removal.Assessment;removalVerified=removal.RemovalVerified;
    Append(removal.Assessment);Append("Exit code: "+(exitCode?.ToString()??"Not executed"));
    // The leftover scan runs only for exit code 0; any other code, or null when nothing was
    // executed, skips it.
    if(exitCode==0)
    {
     if(string.IsNullOrWhiteSpace(application.Location))Append(Local("No install folder registered. Leftover scan skipped.","Sin carpeta de instalacion registrada. Busqueda de residuos omitida."));
     else
     {
      // Each file also gets the cleaning rules' verdict against the install folder.
      // A refused scan leaves the verified removal standing: it is noted and nothing is opened.
      try
      {
       // If the scan throws an InvalidOperationException, report is set back to null so no
       // leftover manager opens; other exceptions fall to the outer catch and turn status into a
       // failure, even after a removal that was verified.
       report=await Task.Run(()=>LeftoverScannerService.Scan(application.Name,application.Location,timeout.Token));
       // Only items of type File get the eligibility verdict appended after " | ", judged against
       // the registered install folder; other items keep the scanner's assessment alone.
       leftovers=await Task.Run(()=>report.Items.Select(item=>new LeftoverReviewItem{Type=item.Type,Location=item.Path,Bytes=item.Bytes,Assessment=item.Type=="File"?item.Assessment+" | "+LeftoverCleaningEligibilityService.Evaluate(item.Path,application.Location).Reason:item.Assessment}).ToList());
       Append(Local("Leftover candidates: ","Posibles residuos: ")+leftovers.Count);
      }
      catch(InvalidOperationException ex){report=null;Append(Local("Leftover scan skipped: ","Busqueda de residuos omitida: ")+ex.Message);}
     }
    }
    // The reload is called directly while busy and the lease are still held, so it does not take a
    // second lease or write its own history entry.
    await ReloadAsync();
   }
   catch(Exception ex){status="Failed: "+ex.Message;Append("[ERROR] "+ex.Message);}
   finally
   {
    // History is written however the operation ended. A failed or throwing write is only logged,
    // and the inner finally still re-enables the window.
    try{if(!OperationHistoryService.Record(application.Name,"Uninstallation","Windows Installer",status,started,exitCode,out string historyError))Append("[HISTORY] "+historyError);}
    catch(Exception ex){Append("[HISTORY] "+ex.Message);}
    finally{busy=false;IsEnabled=true;}
   }
  }
  // Opened after the lease is released, so the leftover manager's own operations can take it.
  if(report is not null)new LeftoverManagerWindow(application.Name,leftovers,report.Warnings,report.Complete,removalVerified){Owner=this}.ShowDialog();
 }

 private async Task RunOperationAsync(string operation,Func<Task> action)
 {
  // Returns silently when this window or any other holds an operation.
  if(busy||GlobalOperationManager.IsBusy)return;
  using var lease=GlobalOperationManager.TryAcquire(operation);
  if(lease is null)return;
  // Result becomes Completed only if the action returns normally; a logged exception leaves it
  // Failed in the history.
  busy=true;IsEnabled=false;var started=DateTime.UtcNow;string result="Failed";
  try{await action();result="Completed";}
  catch(Exception ex){Append("[ERROR] "+ex.Message);}
  finally
  {
   // Inventory operations are recorded with a null exit code under the window's name.
   try{if(!OperationHistoryService.Record("Professional Uninstaller",operation,"Windows Registry",result,started,null,out string historyError))Append("[HISTORY] "+historyError);}
   catch(Exception ex){Append("[HISTORY] "+ex.Message);}
   finally{busy=false;IsEnabled=true;}
  }
 }

 /// <summary>
 /// ConvertFromString throws on a colour string it cannot parse; every call here passes a literal.
 /// </summary>
 private static Brush Colour(string hex)=>(Brush)new BrushConverter().ConvertFromString(hex)!;
 /// <summary>
 /// Any language setting other than "es" gets the English text.
 /// </summary>
 private string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;
}
