/*
 * A window that collects an application name, publisher, hive, registry view and key path, then
 * runs backup, inventory, verification and export work through background service calls. Every
 * button goes through RunOperationAsync, which uses the window's busy flag and a global operation
 * lease so that only one operation runs at a time. While an operation runs, the whole window is
 * disabled and cannot be closed. Each outcome is written with a local-time stamp to the console
 * text box and recorded in the operation history. The full inventory is kept in memory and
 * filtered into the grid as the search text changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Services;

namespace ValsaNex.Views;

public sealed class RegistryBackupWindow:Window
{
 private readonly TextBox application=new();
 private readonly TextBox publisher=new();
 private readonly TextBox keyPath=new();
 private readonly TextBox search=new();
 private readonly TextBox output=new();
 private readonly ComboBox hive=new();
 private readonly ComboBox registryView=new();
 private readonly DataGrid inventory=new();
 /// <summary>
 /// Full inventory from the last reload; the grid only ever shows a filtered copy of it, so
 /// filtering never needs to reload from disk.
 /// </summary>
 private List<RegistryBackupRecord> records=[];
 /// <summary>
 /// True only while RunOperationAsync is running an action; checked by the Closing handler and at
 /// the start of the create and export handlers.
 /// </summary>
 private bool busy;

 public RegistryBackupWindow()
 {
  Title=Local("ZENVALOR - Registry Backup Centre","ZENVALOR - Centro de copias del registro");
  Width=1150;
  Height=880;
  MinWidth=750;
  MinHeight=600;
  WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Background=Colour("#111722");
  Foreground=Brushes.White;
  StackPanel layout=new() {Margin=new Thickness(24)};
  layout.Children.Add(new TextBlock {Text="ZENVALOR",FontSize=30,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
  layout.Children.Add(new TextBlock {Text="SOFTWARE INSTALLER PRO",Foreground=Colour("#9CAEC6")});
  layout.Children.Add(new TextBlock {Text=Local("Registry Backup & Recovery Centre","Centro de copias y recuperacion del registro"),FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,20,0,10)});
  layout.Children.Add(new TextBlock {Text=Local("Back up individual application registry keys. Automatic registry restoration and deletion remain disabled.","Cree copias de claves individuales. La restauracion automatica y eliminacion permanecen desactivadas."),Foreground=Colour("#E5BC66"),TextWrapping=TextWrapping.Wrap});
  Field(layout,application,Local("Application name","Nombre de la aplicacion"));
  Field(layout,publisher,Local("Publisher","Editor"));
  Field(layout,keyPath,Local("Registry key path","Ruta de la clave del registro"));
  keyPath.ToolTip=@"SOFTWARE\Publisher\Application";
  WrapPanel selectors=new() {Margin=new Thickness(0,10,0,10)};
  hive.Items.Add("HKEY_CURRENT_USER");
  hive.Items.Add("HKEY_LOCAL_MACHINE");
  hive.SelectedIndex=0;
  hive.Width=230;
  hive.Height=36;
  hive.Margin=new Thickness(0,0,12,0);
  registryView.Items.Add("Registry32");
  // The Registry64 item exists only on a 64-bit OS, so index 1 always means Registry64 and index 0
  // always means Registry32, which is the mapping CreateBackupAsync relies on.
  if(Environment.Is64BitOperatingSystem)
   registryView.Items.Add("Registry64");
  // On a 64-bit OS the items are [Registry32, Registry64] and index 1 selects Registry64; on a
  // 32-bit OS index 0 is the only item.
  registryView.SelectedIndex=Environment.Is64BitOperatingSystem ? 1 : 0;
  registryView.Width=170;
  registryView.Height=36;
  selectors.Children.Add(hive);
  selectors.Children.Add(registryView);
  layout.Children.Add(selectors);
  WrapPanel actions=new();
  Button(actions,Local("Create registry backup","Crear copia del registro"),CreateBackupAsync,true);
  Button(actions,Local("Refresh inventory","Actualizar inventario"),RefreshAsync);
  Button(actions,Local("Verify selected backup","Verificar copia seleccionada"),VerifySelectedAsync);
  Button(actions,Local("Backup details","Detalles de la copia"),()=>{ShowSelectedDetails();return Task.CompletedTask;});
  Button(actions,Local("Export verified recovery copy","Exportar copia verificada"),ExportSelectedBackupAsync);
  layout.Children.Add(actions);
  Field(layout,search,Local("Search backups","Buscar copias"));
  search.TextChanged+=(_,_)=>ApplyFilter();
  inventory.AutoGenerateColumns=false;
  inventory.IsReadOnly=true;
  inventory.CanUserAddRows=false;
  inventory.CanUserDeleteRows=false;
  inventory.SelectionMode=DataGridSelectionMode.Single;
  inventory.Height=240;
  inventory.Margin=new Thickness(0,8,0,12);
  Column(Local("Application","Aplicacion"),nameof(RegistryBackupRecord.ApplicationName),200);
  Column(Local("Hive","Subarbol"),nameof(RegistryBackupRecord.Hive),75);
  Column(Local("View","Vista"),nameof(RegistryBackupRecord.RegistryView),100);
  Column(Local("Registry key","Clave"),nameof(RegistryBackupRecord.KeyPath),280);
  Column(Local("Bytes","Bytes"),nameof(RegistryBackupRecord.Bytes),90);
  Column(Local("Created UTC","Creado UTC"),nameof(RegistryBackupRecord.CreatedAtUtc),160);
  layout.Children.Add(inventory);
  layout.Children.Add(new TextBlock {Text=Local("Registry Backup Console","Consola de copias del registro"),Foreground=Colour("#E5BC66"),Margin=new Thickness(0,8,0,8)});
  output.IsReadOnly=true;
  output.Background=Colour("#0D121C");
  output.Foreground=Colour("#DCE7F5");
  output.FontFamily=new FontFamily("Consolas");
  output.FontSize=12;
  output.Height=180;
  output.Padding=new Thickness(10);
  output.TextWrapping=TextWrapping.Wrap;
  output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
  layout.Children.Add(output);
  layout.Children.Add(new TextBlock {Text="Developed by Sam Carter",Foreground=Colour("#E5BC66"),Margin=new Thickness(0,15,0,0)});
  ScrollViewer scroll=new() {Content=layout,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  Content=scroll;
  // Cancelling the close while busy keeps the window, and the controls the running action writes
  // to, alive until RunOperationAsync clears the flag.
  Closing+=(_,e)=>{if(busy) e.Cancel=true;};
  // The first inventory load runs once the window is shown; if another operation holds the global
  // lease, RunOperationAsync returns without loading and the grid stays empty.
  Loaded+=async (_,_)=>await RefreshAsync();
 }

 private void Field(StackPanel layout,TextBox field,String title)
 {
  layout.Children.Add(new TextBlock {Text=title,Foreground=Colour("#E5BC66"),Margin=new Thickness(0,12,0,5)});
  field.Background=Colour("#202C3E");
  field.Foreground=Brushes.White;
  field.BorderBrush=Colour("#35445B");
  field.Padding=new Thickness(8);
  field.MinHeight=34;
  layout.Children.Add(field);
 }

 /// <summary>
 /// Each column binds by property name, so renaming a RegistryBackupRecord property without
 /// updating the nameof call here would break the binding.
 /// </summary>
 private void Column(String title,String property,Double width) {inventory.Columns.Add(new DataGridTextColumn {Header=title,Binding=new System.Windows.Data.Binding(property),Width=new DataGridLength(width)});}

 private void Button(WrapPanel panel,String title,Func<Task> action,Boolean primary=false)
 {
  Button button=new() {Content=title,Background=Colour(primary ? "#E5BC66" : "#293548"),Foreground=primary ? Brushes.Black : Brushes.White,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,0,8,8)};
  // Exceptions thrown before RunOperationAsync starts, such as CreateBackupAsync's missing-field
  // error, end up here and are only printed; they never reach the operation history.
  button.Click+=async (_,_)=>{try {await action();} catch(Exception ex) {Append("[ERROR] "+ex.Message);}};
  panel.Children.Add(button);
 }

 /// <summary>
 /// The timestamp uses local time, while record dates shown in the grid and details are UTC.
 /// </summary>
 private void Append(String message) {output.AppendText($"[{DateTime.Now:HH:mm:ss}] "+message+Environment.NewLine); output.ScrollToEnd();}
 private void ApplyFilter()
 {
  String query=search.Text.Trim();
  // An empty query matches every record, because Contains with an empty string is true. The match
  // covers name, key path and hive but not publisher or view. A new list is assigned each time, so
  // the grid's selection is reset.
  inventory.ItemsSource=records.Where(x=>x.ApplicationName.Contains(query,StringComparison.OrdinalIgnoreCase)||x.KeyPath.Contains(query,StringComparison.OrdinalIgnoreCase)||x.Hive.Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
 }

 private async Task ReloadInventoryAsync()
 {
  // Inside this method inventory is the loaded result, not the DataGrid field. The load runs on a
  // thread-pool thread, and the assignments after the await run back on the UI thread.
  RegistryBackupInventory inventory=await Task.Run(RegistryBackupInventoryService.LoadInventory);
  records=inventory.Records;
  ApplyFilter();
  Append(Local("Backups found: ","Copias encontradas: ")+records.Count);
  // Warnings are printed after the count, so a partially readable store still shows the records it
  // could load.
  foreach(String warning in inventory.Warnings) Append("[WARNING] "+warning);
 }

 private async Task RefreshAsync() {await RunOperationAsync("Registry Backup Inventory",ReloadInventoryAsync);}
 private async Task CreateBackupAsync()
 {
  // This early return skips the confirmation dialog entirely when another operation is already
  // running, rather than asking first and then refusing.
  if(busy||GlobalOperationManager.IsBusy) return;
  String name=application.Text.Trim();
  String vendor=publisher.Text.Trim();
  String path=keyPath.Text.Trim();
  // Thrown outside RunOperationAsync, so the Button handler prints it and nothing is recorded in
  // history; a missing publisher is allowed.
  if(name.Length==0 || path.Length==0) throw new InvalidOperationException(Local("Application name and registry path are required.","El nombre y ruta del registro son obligatorios."));
  if(hive.SelectedIndex<0 || registryView.SelectedIndex<0) return;
  // Hive index 0 is HKEY_CURRENT_USER and anything else is HKEY_LOCAL_MACHINE, matching the order
  // in which the constructor added the items.
  Microsoft.Win32.RegistryHive selectedHive=hive.SelectedIndex==0 ? Microsoft.Win32.RegistryHive.CurrentUser : Microsoft.Win32.RegistryHive.LocalMachine;
  Microsoft.Win32.RegistryView selectedView=registryView.SelectedIndex==0 ? Microsoft.Win32.RegistryView.Registry32 : Microsoft.Win32.RegistryView.Registry64;
  String confirmation=Local("Create a registry backup for the following key? Registry backups may contain sensitive application data. Obtain the client's permission before exporting.","Crear una copia de la siguiente clave? Puede contener datos confidenciales. Obtenga permiso del cliente.")+"\n\n"+selectedHive+"\\"+path+"\n"+selectedView;
  // The dialog defaults to No, so pressing Enter or closing the dialog does not create a backup.
  if(MessageBox.Show(this,confirmation,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
  await RunOperationAsync("Registry Backup Creation",async ()=>
  {
   using CancellationTokenSource timeout=new(TimeSpan.FromMinutes(2));
   // One two-minute token covers both the creation and the verification that follows, so a slow
   // creation leaves less time for verifying.
   RegistryBackupRecord record=await Task.Run(()=>RegistryBackupService.CreateBackupAsync(name,vendor,selectedHive,selectedView,path,timeout.Token));
   Append("[OK] Backup created.");
   Append("ID: "+record.Id);
   Append("SHA256: "+record.SHA256);
   Append("Bytes: "+record.Bytes);
   RegistryBackupVerification verification=await Task.Run(()=>RegistryBackupInventoryService.VerifyAsync(record.Id,timeout.Token));
   Append(verification.Assessment);
   // Throwing here makes RunOperationAsync record the run as Failed and skips the inventory
   // reload, so the new record is not listed until the next refresh.
   if(!verification.IntegrityValid) throw new InvalidOperationException("New backup integrity verification failed.");
   await ReloadInventoryAsync();
  });
 }

 private async Task VerifySelectedAsync()
 {
  // The selected record is captured before the operation starts, so the verification works on that
  // backup even if the grid is refiltered afterwards.
  if(inventory.SelectedItem is not RegistryBackupRecord record) {Append(Local("Select a backup first.","Seleccione una copia primero.")); return;}
  await RunOperationAsync("Registry Backup Verification",async ()=>
  {
   using CancellationTokenSource timeout=new(TimeSpan.FromSeconds(60));
   // The 60-second token covers only this single verification call.
   RegistryBackupVerification verification=await Task.Run(()=>RegistryBackupInventoryService.VerifyAsync(record.Id,timeout.Token));
   Append("Backup ID: "+record.Id);
   Append("Integrity: "+(verification.IntegrityValid ? "MATCH" : "FAILED"));
   Append("Computer name matches: "+verification.SameComputerName);
   Append(verification.Assessment);
   // The details are printed before the throw, so a failed check still shows its assessment before
   // RunOperationAsync logs the error and records the run as Failed.
   if(!verification.IntegrityValid) throw new InvalidOperationException("Registry backup integrity verification failed.");
  });
 }

 private async Task ExportSelectedBackupAsync()
 {
  if(busy||GlobalOperationManager.IsBusy) return;
  if(inventory.SelectedItem is not RegistryBackupRecord record) {Append(Local("Select a backup first.","Seleccione una copia primero.")); return;}
  String warning=Local("Export this verified registry backup for manual review? It may contain confidential application settings. No registry entries will be imported or modified.","Exportar esta copia para revision manual? Puede contener datos confidenciales. No se modificara el registro.")+"\n\n"+record.ApplicationName+"\n"+record.Hive+"\\"+record.KeyPath+"\n"+record.RegistryView;
  // As with creation, No is the default button and any other answer aborts before a lease is
  // taken.
  if(MessageBox.Show(this,warning,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
  await RunOperationAsync("Registry Recovery Export",async ()=>
  {
   using CancellationTokenSource timeout=new(TimeSpan.FromMinutes(2));
   // The export service returns the written file's path, which is printed as the operator's only
   // pointer to the exported copy.
   String exportPath=await Task.Run(()=>RegistryRecoveryExportService.ExportAsync(record.Id,timeout.Token));
   Append("[OK] "+Local("Verified review copy exported.","Copia verificada exportada."));
   Append(exportPath);
   Append(Local("Export format: non-executable review text.","Formato: texto para revision."));
   Append(Local("Registry imported: NO","Registro importado: NO"));
  });
 }

 private void ShowSelectedDetails()
 {
  // Unlike the verify and export handlers, this returns silently when nothing is selected, and it
  // runs outside RunOperationAsync, so nothing goes to history.
  if(inventory.SelectedItem is not RegistryBackupRecord record) return;
  Append("------------------------------");
  Append("Application: "+record.ApplicationName);
  Append("Backup ID: "+record.Id);
  Append("Registry key: "+record.Hive+"\\"+record.KeyPath);
  Append("Registry view: "+record.RegistryView);
  Append("Computer: "+record.ComputerName);
  Append("SHA256: "+record.SHA256);
  // The "u" format prints the UTC time in sortable form with a trailing Z.
  Append("Created UTC: "+record.CreatedAtUtc.ToString("u"));
  Append("Stored status: "+record.Status);
  Append("Restoration authorized: NO");
 }

 private async Task RunOperationAsync(String operation,Func<Task> action)
 {
  // Both the local flag and the global manager are checked, so a second click or another window's
  // operation makes this return without any message.
  if(busy||GlobalOperationManager.IsBusy) return;
  using GlobalOperationManager.OperationLease? lease=GlobalOperationManager.TryAcquire(operation);
  // A lease that cannot be obtained also returns silently; when one is obtained, the using
  // declaration releases it once this method finishes.
  if(lease==null) return;
  busy=true;
  // Disabling the whole window blocks every button and the search box until the finally block
  // turns it back on.
  IsEnabled=false;
  DateTime started=DateTime.UtcNow;
  // Stays "Failed" unless the action completes; exceptions are printed but not rethrown, so
  // callers never see them.
  String result="Failed";
  try {await action();result="Completed";}
  catch(Exception ex) {Append("[ERROR] "+ex.Message);}
  finally
  {
   try
   {
    // History failures are reported in the console but never change the result or stop the window
    // from being enabled again.
    if(!OperationHistoryService.Record("Registry Backup Centre",operation,"Local Registry Backup",result,started,null,out String historyError)) Append("[HISTORY] "+historyError);
   }
   catch(Exception ex) {Append("[HISTORY] "+ex.Message);}
   finally{busy=false;IsEnabled=true;}
  }
 }

 /// <summary>
 /// Parses a hex string such as "#111722" into a brush; the null-forgiving cast assumes every
 /// string passed in is a valid colour.
 /// </summary>
 private static Brush Colour(String hex)=>(Brush)new BrushConverter().ConvertFromString(hex)!;
 /// <summary>
 /// Only an exact "es" match selects Spanish; any other language value shows the English text.
 /// </summary>
 private String Local(String en,String es)=>LanguageService.CurrentLanguage=="es" ? es : en;
}
