/*
 * Builds a driver diagnostics window entirely in code, scans installed drivers and problem devices
 * into a report held in a field, and shows that report in two grids filtered by a shared search
 * box. Per-device actions read the selected row of whichever tab is visible. The long operations
 * (scan, backup export, backup verification and installation preparation) follow the same pattern.
 * Each checks the local busy flag and the global operation lease, disables the window, runs a
 * service on a thread-pool task with progress written to the console, and in a finally block
 * records the outcome in operation history and re-enables the window. Installation preparation
 * ends by copying a verified package folder to the clipboard and opening Device Manager for a
 * manual update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ValsaNex.Services;
namespace ValsaNex.Views;
public sealed class DriverManagementWindow:Window
{
 /// <summary>
 /// Parses a colour string through a new BrushConverter on every call; every colour in the window,
 /// including those of the package selector, is built this way.
 /// </summary>
 static Brush Colour(string hex)=>(Brush)new BrushConverter().ConvertFromString(hex);
 /// <summary>
 /// Any current language other than "es" falls back to the English text, so an unset or unknown
 /// language still shows English.
 /// </summary>
 private string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;
 private readonly DataGrid drivers=new(),problems=new();
 private readonly TextBox search=new(),output=new();
 private readonly TextBlock statistics=new();
 private readonly TabControl tabs=new();
 /// <summary>
 /// Holds the last completed scan. It is null before any scan, while a scan runs and after a scan
 /// that throws, and the methods that depend on it check for that.
 /// </summary>
 private DriverDiagnosticReport? report;
 /// <summary>
 /// Set while a long operation runs. Button clicks are ignored, the window refuses to close, and
 /// each operation returns early while it is true.
 /// </summary>
 private bool busy;
 public DriverManagementWindow()
 {
  Title=Local("ZENVALOR - Professional Driver Management","ZENVALOR - Gestion profesional de controladores");Width=1280;Height=880;MinWidth=750;MinHeight=550;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Colour("#111722");Foreground=Brushes.White;
  var root=new DockPanel{Margin=new Thickness(22),LastChildFill=true};
  var header=new StackPanel();
  header.Children.Add(new TextBlock{Text="ZENVALOR",FontSize=30,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
  header.Children.Add(new TextBlock{Text="SOFTWARE INSTALLER PRO",Foreground=Colour("#9CAEC6")});
  header.Children.Add(new TextBlock{Text=Local("Professional Driver Management Centre","Centro profesional de controladores"),FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,15,0,8)});
  header.Children.Add(new TextBlock{Text=Local("Native Windows driver inventory and hardware diagnostics.","Inventario de controladores y diagnostico de hardware de Windows."),Foreground=Colour("#9CAEC6"),TextWrapping=TextWrapping.Wrap});
  statistics.Foreground=Colour("#70D6A4");statistics.FontSize=15;statistics.Margin=new Thickness(0,12,0,10);statistics.Text=Local("No completed scan.","No hay analisis completado.");header.Children.Add(statistics);
  search.Background=Colour("#202C3E");search.Foreground=Brushes.White;search.BorderBrush=Colour("#35445B");search.Padding=new Thickness(9);search.MinHeight=35;search.ToolTip=Local("Search device, manufacturer, version or hardware ID","Buscar dispositivo, fabricante, version o ID");
  // Every keystroke rebuilds both grids from the stored report, so the search applies to both tabs
  // at once.
  search.TextChanged+=(_,_)=>ApplyFilter();header.Children.Add(search);
  var actions=new WrapPanel{Margin=new Thickness(0,10,0,5)};
  // The primary flag only changes the button colours. The async operations are passed directly,
  // while the synchronous actions are wrapped to return a completed task.
  AddButton(actions,Local("Scan all drivers","Analizar controladores"),ScanAsync,true);
  AddButton(actions,Local("Missing drivers","Controladores ausentes"),()=>{ShowMissingDrivers();return Task.CompletedTask;});
  AddButton(actions,Local("Selected device details","Detalles del dispositivo"),()=>{ShowSelectedDetails();return Task.CompletedTask;});
  AddButton(actions,Local("Device Manager","Administrador de dispositivos"),()=>{OpenDeviceManager();return Task.CompletedTask;});
  AddButton(actions,Local("Windows Update","Windows Update"),()=>{OpenWindowsUpdate();return Task.CompletedTask;});
  AddButton(actions,Local("Export diagnostics","Exportar diagnostico"),()=>{ExportReport();return Task.CompletedTask;});
  AddButton(actions,Local("Identify hardware","Identificar hardware"),()=>{ShowHardwareIdentification();return Task.CompletedTask;});
  AddButton(actions,Local("Copy hardware ID","Copiar ID de hardware"),()=>{CopyHardwareIdentifier();return Task.CompletedTask;});
  AddButton(actions,Local("Microsoft Update Catalog","Catalogo de Microsoft"),()=>{SearchMicrosoftCatalog();return Task.CompletedTask;});
  AddButton(actions,Local("Backup all drivers","Copia de controladores"),CreateDriverBackupAsync,true);
  AddButton(actions,Local("Verify driver backup","Verificar copia de controladores"),ReviewDriverBackupAsync,true);
  AddButton(actions,Local("Prepare driver installation","Preparar instalacion de controlador"),PrepareDriverInstallationAsync,true);
  header.Children.Add(actions);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var footer=new StackPanel();footer.Children.Add(new TextBlock{Text=Local("Driver Diagnostic Console","Consola de diagnostico"),Foreground=Colour("#E5BC66"),Margin=new Thickness(0,10,0,5)});
  output.IsReadOnly=true;output.Background=Colour("#0D121C");output.Foreground=Colour("#DCE7F5");output.FontFamily=new FontFamily("Consolas");output.FontSize=12;output.Height=155;output.Padding=new Thickness(10);output.TextWrapping=TextWrapping.Wrap;output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;footer.Children.Add(output);
  footer.Children.Add(new TextBlock{Text="Developed by Alex Morgan",Foreground=Colour("#E5BC66"),Margin=new Thickness(0,12,0,0)});
  DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
  // Both grids are configured before their columns are added, because automatic column generation
  // must be off or the bound properties would be shown a second time.
  ConfigureGrid(drivers);ConfigureGrid(problems);
  AddColumn(drivers,Local("Device","Dispositivo"),"DeviceName",260);AddColumn(drivers,Local("Class","Clase"),"DeviceClass",120);AddColumn(drivers,Local("Manufacturer","Fabricante"),"Manufacturer",180);AddColumn(drivers,Local("Provider","Proveedor"),"DriverProviderName",180);AddColumn(drivers,Local("Version","Version"),"DriverVersion",130);AddColumn(drivers,Local("Date","Fecha"),"DriverDate",110);AddColumn(drivers,"INF","InfName",110);AddColumn(drivers,Local("Signature","Firma"),"SignatureStatus",150);
  AddColumn(problems,Local("Device","Dispositivo"),"Name",260);AddColumn(problems,Local("Manufacturer","Fabricante"),"Manufacturer",180);AddColumn(problems,Local("Class","Clase"),"PNPClass",120);AddColumn(problems,Local("Error code","Codigo"),"ConfigManagerErrorCode",85);AddColumn(problems,Local("Problem","Problema"),"ProblemDescription",270);AddColumn(problems,Local("Hardware identifiers","Identificadores"),"HardwareIdentifiers",400);
  tabs.Items.Add(new TabItem{Header=Local("Installed Drivers","Controladores instalados"),Content=drivers});tabs.Items.Add(new TabItem{Header=Local("Problem Devices","Dispositivos con problemas"),Content=problems});tabs.SelectedIndex=0;
  root.Children.Add(tabs);Content=root;
  // Cancelling Closing while busy keeps the window open until the running operation's finally
  // block has recorded history and cleared the flag.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};Append(Local("Ready. Select Scan all drivers.","Preparado. Seleccione Analizar controladores."));
 }
 /// <summary>
 /// Single selection matters because the detail, identification and copy actions read only
 /// SelectedItem.
 /// </summary>
 private static void ConfigureGrid(DataGrid grid){grid.AutoGenerateColumns=false;grid.IsReadOnly=true;grid.CanUserAddRows=false;grid.CanUserDeleteRows=false;grid.EnableRowVirtualization=true;grid.SelectionMode=DataGridSelectionMode.Single;}
 /// <summary>
 /// Each column binds by property name to the row object, so a misspelled name shows an empty
 /// column instead of failing at build time.
 /// </summary>
 private static void AddColumn(DataGrid grid,string title,string property,double width)=>grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property),IsReadOnly=true,Width=new DataGridLength(width)});
 private void AddButton(WrapPanel panel,string title,Func<Task> action,bool primary=false)
 {
  var button=new Button{Content=title,Background=Colour(primary?"#E5BC66":"#293548"),Foreground=primary?Brushes.Black:Brushes.White,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,0,8,8)};
  // Any exception that escapes an action is written to the console rather than left unhandled in
  // the async void click handler. The busy check here covers the synchronous actions, which do not
  // check it themselves.
  button.Click+=async(_,_)=>{if(busy)return;try{await action();}catch(Exception exception){Append("[ERROR] "+exception.Message);}};panel.Children.Add(button);
 }
 /// <summary>
 /// Each console line gets a local HH:mm:ss prefix, and the box scrolls to the newest line.
 /// </summary>
 private void Append(string message){output.AppendText($"[{DateTime.Now:HH:mm:ss}] "+message+Environment.NewLine);output.ScrollToEnd();}
 /// <summary>
 /// Null fields are treated as empty text. An empty query matches every row because every string
 /// contains the empty string.
 /// </summary>
 private static bool ContainsText(string?value,string query)=>(value??"").Contains(query,StringComparison.OrdinalIgnoreCase);
 private void ApplyFilter()
 {
  // Does nothing before the first completed scan, so typing in the search box at that point
  // changes nothing.
  if(report is null)return;string query=search.Text.Trim();
  // Builds a new list for each grid on every call, which drops the current selection. A driver
  // matches when the query appears, ignoring case, in any of seven fields, including the device ID
  // and INF name that are not all shown as columns.
  drivers.ItemsSource=report.Drivers.Where(x=>ContainsText(x.DeviceName,query)||ContainsText(x.Manufacturer,query)||ContainsText(x.DriverVersion,query)||ContainsText(x.DriverProviderName,query)||ContainsText(x.DeviceClass,query)||ContainsText(x.InfName,query)||ContainsText(x.DeviceID,query)).ToList();
  problems.ItemsSource=report.ProblemDevices.Where(x=>ContainsText(x.Name,query)||ContainsText(x.Manufacturer,query)||ContainsText(x.HardwareIdentifiers,query)||ContainsText(x.DeviceID,query)||ContainsText(x.ProblemDescription,query)).ToList();
 }
 private async Task ScanAsync()
 {
  // Both the window flag and the global manager are checked, and then a lease is taken. The lease
  // is disposed by using when the method returns, after the finally block below has run.
  if(busy||GlobalOperationManager.IsBusy)return;using var lease=GlobalOperationManager.TryAcquire("Driver Management Scan");if(lease is null)return;
  // The previous report and both grids are cleared first, so a failed scan leaves no stale data
  // behind. Until a new report exists, the missing-driver view and the export refuse to run.
  busy=true;IsEnabled=false;report=null;drivers.ItemsSource=null;problems.ItemsSource=null;statistics.Text=Local("Scanning Windows devices...","Analizando dispositivos...");var started=DateTime.UtcNow;string result="Failed";
  try
  {
   // A three-minute token bounds the scan. A cancellation or service failure lands in the catch,
   // so result stays "Failed".
   using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(3));report=await Task.Run(()=>DriverManagementService.ScanAsync(timeout.Token));ApplyFilter();
   // Code 28 is counted as a missing driver. IsSigned is nullable, so drivers with no reported
   // state fall in neither count. For example, 150 drivers, 4 problem devices (2 of them code 28)
   // and 140 signed produce "Drivers: 150 | Problem devices: 4 | Missing: 2 | Reported signed:
   // 140".
   int missing=report.ProblemDevices.Count(x=>x.ConfigManagerErrorCode==28);int signed=report.Drivers.Count(x=>x.IsSigned==true);int unsigned=report.Drivers.Count(x=>x.IsSigned==false);
   statistics.Text=Local("Drivers: ","Controladores: ")+report.Drivers.Count+" | "+Local("Problem devices: ","Problemas: ")+report.ProblemDevices.Count+" | "+Local("Missing: ","Ausentes: ")+missing+" | "+Local("Reported signed: ","Firmados: ")+signed;
   Append("[OK] Driver diagnostic scan completed.");Append("Driver records: "+report.Drivers.Count);Append("Problem device records: "+report.ProblemDevices.Count);Append("Code 28 devices: "+missing);Append("Reported signed: "+signed);Append("Reported unsigned: "+unsigned);Append("Drivers installed or removed: NONE");result="Completed";
  }
  catch(Exception exception){statistics.Text=Local("Scan incomplete.","Analisis incompleto.");Append("[ERROR] "+exception.Message);}
  finally{try{if(!OperationHistoryService.Record("Driver Management Centre","Driver Diagnostic Scan","Windows CIM",result,started,null,out string history))Append("[HISTORY] "+history);}catch(Exception exception){Append("[HISTORY] "+exception.Message);}finally{busy=false;IsEnabled=true;}}
 }
 /// <summary>
 /// Clearing the search first makes ApplyFilter restore the full lists. The code-28 subset is then
 /// assigned after it, so it is not overwritten. Any later search edit runs ApplyFilter again and
 /// replaces the subset with the full filtered list.
 /// </summary>
 private void ShowMissingDrivers(){if(report is null){Append(Local("Complete a driver scan first.","Realice primero un analisis."));return;}search.Clear();tabs.SelectedIndex=1;var missing=report.ProblemDevices.Where(x=>x.ConfigManagerErrorCode==28).ToList();problems.ItemsSource=missing;Append("------------------------------");Append("Devices reporting missing drivers: "+missing.Count);foreach(var item in missing){Append(item.Name??"Unknown device");Append(item.HardwareIdentifiers);}Append("Edit the search field to restore the full problem-device filter.");}
 private void ShowSelectedDetails()
 {
  Append("------------------------------");
  // Both the visible tab and a selection on that tab's grid are required. A row left selected on
  // the hidden tab is ignored, and "Select a device first" is shown instead.
  if(tabs.SelectedIndex==0&&drivers.SelectedItem is DriverInventoryItem driver)
  {
   Append("Device: "+driver.DeviceName);Append("Class: "+driver.DeviceClass);Append("Manufacturer: "+driver.Manufacturer);Append("Provider: "+driver.DriverProviderName);Append("Version: "+driver.DriverVersion);Append("Date: "+driver.DriverDate);Append("INF: "+driver.InfName);Append("Device ID: "+driver.DeviceID);Append("Signature: "+driver.SignatureStatus);Append("Signer: "+driver.Signer);return;
  }
  if(tabs.SelectedIndex==1&&problems.SelectedItem is ProblemDeviceItem problem)
  {
   Append("Device: "+problem.Name);Append("Manufacturer: "+problem.Manufacturer);Append("Problem: "+problem.ProblemDescription);Append("Error code: "+problem.ConfigManagerErrorCode);Append("Device ID: "+problem.DeviceID);Append("Hardware identifiers:");Append(problem.HardwareIdentifiers);return;
  }
  Append(Local("Select a device first.","Seleccione un dispositivo."));
 }
 /// <summary>
 /// For a problem device, the first non-blank hardware ID is preferred. The device ID is used when
 /// the list is null, empty or all blank. For a driver row, only the device ID is available. The
 /// method returns null when the visible tab has no selection.
 /// </summary>
 private string? GetSelectedHardwareIdentifier()
 {
  if(tabs.SelectedIndex==1&&problems.SelectedItem is ProblemDeviceItem problem)return problem.HardwareID?.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(x))??problem.DeviceID;
  if(tabs.SelectedIndex==0&&drivers.SelectedItem is DriverInventoryItem driver)return driver.DeviceID;
  return null;
 }
 private HardwareIdentificationResult? IdentifySelectedHardware()
 {
  // Blank identifiers stop here with a prompt, so the identification service only ever receives a
  // non-blank string.
  string?identifier=GetSelectedHardwareIdentifier();if(string.IsNullOrWhiteSpace(identifier)){Append(Local("Select a device first.","Seleccione un dispositivo primero."));return null;}return HardwareIdentificationService.Identify(identifier);
 }
 private void ShowHardwareIdentification()
 {
  // Prints the parsed identifier fields and the service's assessment. It only reads data and
  // changes no driver.
  var result=IdentifySelectedHardware();if(result is null)return;Append("------------------------------");Append(Local("ADVANCED HARDWARE IDENTIFICATION","IDENTIFICACION AVANZADA DE HARDWARE"));Append("Bus: "+result.Bus);Append("Vendor ID: "+result.VendorId);Append("Device ID: "+result.DeviceId);Append("Subsystem: "+result.SubsystemId);Append("Revision: "+result.Revision);Append(Local("Reference manufacturer: ","Fabricante de referencia: ")+result.Manufacturer);Append("Hardware identifier: "+result.OriginalIdentifier);Append("Public search identifier: "+result.SearchIdentifier);Append(result.Assessment);Append("Driver changes: NONE");
 }
 private void CopyHardwareIdentifier()
 {
  // No is the default button, so pressing Enter declines. The clipboard is written only after an
  // explicit Yes.
  string?identifier=GetSelectedHardwareIdentifier();if(string.IsNullOrWhiteSpace(identifier)){Append(Local("Select a device first.","Seleccione un dispositivo primero."));return;}if(MessageBox.Show(this,Local("Device identifiers may contain unique hardware information. Copy the selected identifier?","Los identificadores pueden contener informacion unica del dispositivo. Copiar identificador?"),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;Clipboard.SetText(identifier);Append(Local("Hardware identifier copied.","Identificador copiado."));
 }
 private void SearchMicrosoftCatalog()
 {
  // Stops before any prompt when the identification produced no search identifier. The catalog URL
  // is built from that identifier and opened through the shell only after confirmation.
  var result=IdentifySelectedHardware();if(result is null)return;if(string.IsNullOrWhiteSpace(result.SearchIdentifier)){Append(Local("No supported PCI or USB search identifier.","No hay identificador PCI o USB compatible."));return;}string url=HardwareIdentificationService.CreateCatalogUrl(result);string message=Local("Search the official Microsoft Update Catalog using this hardware identifier? Verify hardware model, Windows version and architecture before installing any driver.","Buscar en el catalogo oficial de Microsoft? Verifique el modelo, version y arquitectura de Windows antes de instalar.")+"\n\n"+result.SearchIdentifier;if(MessageBox.Show(this,message,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;ProcessStartInfo info=new(){FileName=url,UseShellExecute=true};using var process=Process.Start(info);Append(Local("Microsoft Update Catalog requested.","Catalogo de Microsoft solicitado."));
 }
 private async Task CreateDriverBackupAsync()
 {
  if(busy||GlobalOperationManager.IsBusy)return;
  // The administrator check runs before the folder picker, so an unelevated process never reaches
  // the export.
  if(!WindowsRepairService.IsAdministrator())
  {MessageBox.Show(this,Local("Driver export requires administrator permission. Close TSI PRO and restart the trusted development build as administrator.","La exportacion requiere permisos de administrador. Reinicie la compilacion de confianza como administrador."),"ZENVALOR",MessageBoxButton.OK,MessageBoxImage.Information);return;}
  var picker=new OpenFolderDialog{Title=Local("Select driver backup destination","Seleccione el destino de la copia")};if(picker.ShowDialog(this)!=true)return;string destination=picker.FolderName;
  string warning=Local("Export third-party Windows driver packages? The operation may require several gigabytes. Choose an external drive if this computer will be formatted.","Exportar los controladores de Windows? Puede requerir varios gigabytes. Seleccione una unidad externa si va a formatear el equipo.")+"\n\n"+destination;
  if(MessageBox.Show(this,warning,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  // The lease is taken only after the folder choice and the confirmation, so cancelling either
  // prompt leaves the busy state untouched.
  using var lease=GlobalOperationManager.TryAcquire("Professional Driver Backup");if(lease is null)return;busy=true;IsEnabled=false;var started=DateTime.UtcNow;string result="Failed";
  try
  {
   Append("------------------------------");Append(Local("PROFESSIONAL DRIVER BACKUP","COPIA PROFESIONAL DE CONTROLADORES"));
   // A Progress created on the UI thread posts its callbacks back to that thread, so the service
   // can report from the background task while Append touches the text box safely.
   var progress=new Progress<string>(message=>Append(message));
   // The backup passes CancellationToken.None, so unlike the scan and the verifications it has no
   // time limit and ends only when the service completes or throws.
   var backup=await Task.Run(()=>DriverBackupService.CreateBackupAsync(destination,progress,CancellationToken.None));
   // The total size is converted from bytes to GiB by dividing by 1024 three times. For example,
   // 3221225472 bytes prints as "3.00 GiB".
   Append("[OK] Backup files verified.");Append("Manufacturer: "+backup.Manifest.Manufacturer);Append("Model: "+backup.Manifest.Model);Append("Exported files: "+backup.Manifest.FileCount.ToString());Append("INF files: "+backup.Manifest.InfCount.ToString());Append("Total size: "+(backup.Manifest.TotalBytes/1024.0/1024.0/1024.0).ToString("F2")+" GiB");Append("SHA256 verification: COMPLETE");Append("Backup location: "+backup.Directory);Append("Manifest: "+backup.ManifestPath);Append("Driver restoration tested: NO");Append("Drivers removed or replaced: NONE");
   result="Driver backup files verified";
  }
  catch(Exception error){Append("[ERROR] "+error.Message);Append("Review any incomplete backup folders.");}
  finally{try{if(!OperationHistoryService.Record("Professional Driver Backup","Driver Package Export","Windows PnPUtil",result,started,null,out string history))Append("[HISTORY] "+history);}catch(Exception error){Append("[HISTORY] "+error.Message);}finally{busy=false;IsEnabled=true;}}
 }
 /// <summary>
 /// Verifies an existing backup folder for review only. Unlike export, it needs no administrator
 /// check.
 /// </summary>
 private async Task ReviewDriverBackupAsync()
 {
  if(busy||GlobalOperationManager.IsBusy)return;
  var picker=new OpenFolderDialog{Title=Local("Select a driver backup folder","Seleccione una copia de controladores")};
  if(picker.ShowDialog(this)!=true)return;
  string directoryPath=picker.FolderName;
  using var lease=GlobalOperationManager.TryAcquire("Driver Recovery Verification");
  if(lease is null)return;
  busy=true;IsEnabled=false;var started=DateTime.UtcNow;string result="Failed";
  try
  {
   Append("------------------------------");Append(Local("PROFESSIONAL DRIVER RECOVERY","RECUPERACION DE CONTROLADORES"));Append("Backup location: "+directoryPath);
   // Fifteen minutes bounds the whole verification. When the time runs out, it fails into the
   // catch with result left as "Failed".
   using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(15));
   var progress=new Progress<string>(message=>Append(message));
   var recovery=await Task.Run(()=>DriverRecoveryService.VerifyBackupAsync(directoryPath,progress,cancellation.Token));
   Append("[OK] Backup files verified.");
   Append("Original manufacturer: "+recovery.Manifest.Manufacturer);
   Append("Original model: "+recovery.Manifest.Model);
   Append("Original Windows version: "+recovery.Manifest.WindowsVersion);
   Append("Original architecture: "+recovery.Manifest.Architecture);
   Append("Manufacturer matches: "+recovery.ManufacturerMatches);
   Append("Model matches: "+recovery.ModelMatches);
   Append("Architecture matches: "+recovery.ArchitectureMatches);
   Append("Windows version matches: "+recovery.WindowsVersionMatches);
   Append("Verified files: "+recovery.Manifest.FileCount);
   Append("INF files available: "+recovery.InfFiles.Count);
   Append("------------------------------");
   // Only the first 200 INF paths are listed. With 250 entries, the console gets 200 lines and the
   // omission note.
   foreach(string inf in recovery.InfFiles.Take(200))Append("[INF] "+inf);
   if(recovery.InfFiles.Count>200)Append("Additional INF entries omitted from console.");
   // A metadata mismatch only adds a warning here. The result is still recorded as verified,
   // unlike in installation preparation, where the same mismatch blocks the flow.
   if(!recovery.ManufacturerMatches||!recovery.ModelMatches||!recovery.ArchitectureMatches||!recovery.WindowsVersionMatches)Append("[WARNING] Computer or Windows metadata differs.");
   Append(recovery.Assessment);
   Append("Verified package location: "+recovery.DriversDirectory);
   Append("Automatic driver installation: DISABLED");
   Append("Drivers installed or removed: NONE");
   result="Backup integrity verified - review only";
  }
  catch(Exception error){Append("[ERROR] "+error.Message);Append("Driver recovery verification failed.");}
  finally{try{if(!OperationHistoryService.Record("Professional Driver Recovery","Driver Backup Verification","Local Driver Repository",result,started,null,out string history))Append("[HISTORY] "+history);}catch(Exception error){Append("[HISTORY] "+error.Message);}finally{busy=false;IsEnabled=true;}}
 }
 private async Task PrepareDriverInstallationAsync()
 {
  if(busy||GlobalOperationManager.IsBusy)return;
  var picker=new OpenFolderDialog{Title=Local("Select a verified driver backup","Seleccione una copia de controladores")};
  if(picker.ShowDialog(this)!=true)return;
  using var lease=GlobalOperationManager.TryAcquire("Controlled Driver Installation Review");
  if(lease is null)return;
  // status starts as "Failed" and is overwritten on each exit path. Every return inside the try
  // still runs the finally block, which records whatever status was set last.
  busy=true;IsEnabled=false;var started=DateTime.UtcNow;string status="Failed";
  try
  {
   string selectedFolder=picker.FolderName;
   Append("------------------------------");Append(Local("CONTROLLED DRIVER INSTALLATION","INSTALACION CONTROLADA DE CONTROLADORES"));
   using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(15));
   var progress=new Progress<string>(message=>Append(message));
   var recovery=await Task.Run(()=>DriverRecoveryService.VerifyBackupAsync(selectedFolder,progress,cancellation.Token));
   // A failed integrity check or a different architecture throws, so either case is recorded as
   // "Failed".
   if(!recovery.IntegrityValid)throw new InvalidOperationException("Backup integrity verification failed.");
   if(!recovery.ArchitectureMatches)throw new InvalidOperationException("Windows architecture mismatch.");
   // A mismatch in manufacturer, model or Windows version does not throw. It returns with a
   // distinct blocked status and no package selector is shown.
   if(!recovery.ManufacturerMatches||!recovery.ModelMatches||!recovery.WindowsVersionMatches)
   {
    Append("[WARNING] Computer or Windows metadata differs.");
    Append("Use the official manufacturer support website.");
    status="Blocked - compatibility metadata mismatch";
    return;
   }
   Append("[OK] Backup integrity and metadata checks completed.");
   // The package selector is a modal child window built in code and owned by this window, so it
   // opens centred over it.
   var selector=new Window{Title=Local("ZENVALOR - Select driver package","ZENVALOR - Seleccionar controlador"),Owner=this,Width=850,Height=650,MinWidth=500,MinHeight=400,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Colour("#111722"),Foreground=Brushes.White};
   var panel=new DockPanel{Margin=new Thickness(20),LastChildFill=true};
   var heading=new StackPanel();
   heading.Children.Add(new TextBlock{Text="ZENVALOR",FontSize=26,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
   heading.Children.Add(new TextBlock{Text=Local("Select an INF package for manual installation review.","Seleccione un archivo INF para revision manual."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)});
   heading.Children.Add(new TextBlock{Text=Local("Matching computer metadata does not guarantee driver compatibility.","La coincidencia del modelo no garantiza la compatibilidad."),Foreground=Colour("#E5BC66"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
   var filter=new TextBox{Background=Colour("#202C3E"),Foreground=Brushes.White,Padding=new Thickness(8),MinHeight=35,Margin=new Thickness(0,0,0,10)};
   heading.Children.Add(filter);DockPanel.SetDock(heading,Dock.Top);panel.Children.Add(heading);
   var packages=new ListBox{Background=Colour("#202C3E"),Foreground=Brushes.White,SelectionMode=SelectionMode.Single,ItemsSource=recovery.InfFiles};
   // Each keystroke refilters from the full verified INF list, so clearing the filter restores
   // every entry.
   filter.TextChanged+=(_,_)=>packages.ItemsSource=recovery.InfFiles.Where(x=>x.Contains(filter.Text.Trim(),StringComparison.OrdinalIgnoreCase)).ToList();
   string? selectedInf=null;
   var select=new Button{Content=Local("Review Selected Package","Revisar controlador seleccionado"),Background=Colour("#E5BC66"),Foreground=Brushes.Black,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,12,0,0)};
   // Only a selected string item is accepted. Setting DialogResult to true closes the modal
   // dialog, and closing it any other way leaves selectedInf null.
   select.Click+=(_,_)=>{if(packages.SelectedItem is not string inf)return;selectedInf=inf;selector.DialogResult=true;};
   DockPanel.SetDock(select,Dock.Bottom);panel.Children.Add(select);panel.Children.Add(packages);selector.Content=panel;
   // The window is re-enabled only while the selector is open and disabled again when it closes,
   // so the remaining checks run with the window disabled.
   IsEnabled=true;bool? accepted;try{accepted=selector.ShowDialog();}finally{IsEnabled=false;}
   // A closed dialog or an empty choice is logged and recorded as "Cancelled" rather than
   // "Failed".
   if(accepted!=true||string.IsNullOrWhiteSpace(selectedInf)){status="Cancelled";Append("Package selection cancelled.");return;}
   // The chosen entry must appear, ignoring case, in the inventory from the first verification
   // before anything else is done with it.
   if(!recovery.InfFiles.Contains(selectedInf,StringComparer.OrdinalIgnoreCase))throw new IOException("Selected INF is not in verified inventory.");
   // The whole backup is verified a second time after the selection, and every later path check
   // uses this fresh result instead of the first one.
   var fresh=await Task.Run(()=>DriverRecoveryService.VerifyBackupAsync(selectedFolder,progress,cancellation.Token));
   // The fresh result must pass every check at once. Unlike the first pass, a metadata mismatch
   // here throws, and the selected INF must still be present.
   if(!fresh.IntegrityValid||!fresh.ManufacturerMatches||!fresh.ModelMatches||!fresh.ArchitectureMatches||!fresh.WindowsVersionMatches||!fresh.InfFiles.Contains(selectedInf,StringComparer.OrdinalIgnoreCase))throw new IOException("Fresh backup verification failed.");
   // The INF path is resolved to an absolute path, so any ".." segments in the entry are collapsed
   // before the containment check.
   string infPath=Path.GetFullPath(Path.Combine(fresh.DriversDirectory,selectedInf));
   // A trailing separator is forced onto the root. A sibling folder whose name merely starts with
   // the same text, such as "Drivers2" next to "Drivers", therefore fails StartsWith.
   string root=Path.GetFullPath(fresh.DriversDirectory).TrimEnd('\\')+"\\";
   // The path must stay under the drivers directory, exist, and end in ".inf". For example, with
   // root "D:\Backup\Drivers\" and entry "..\x.inf", the full path becomes "D:\Backup\x.inf" and
   // the check rejects it.
   if(!infPath.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(infPath)||!string.Equals(Path.GetExtension(infPath),".inf",StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid selected driver package.");
   // The package folder is the INF's own directory, which is the folder the instructions tell the
   // technician to browse to in Device Manager.
   string packageFolder=Path.GetDirectoryName(infPath)??throw new IOException("Package folder unavailable.");
   Append("------------------------------");
   Append("Selected INF: "+selectedInf);Append("Package folder: "+packageFolder);
   Append("Backup integrity: VERIFIED");Append("Driver authenticity: NOT independently verified");Append("Exact hardware compatibility: Technician review required");
   string prompt=Local("The backup files match their recorded fingerprints. This does not establish package authenticity or hardware compatibility.\n\nUse only trusted driver packages.\n\n1. Open Device Manager.\n2. Select the correct hardware device.\n3. Choose Update driver.\n4. Choose Browse my computer for drivers.\n5. Browse to the reviewed package folder.\n6. Allow Windows to validate and select the compatible driver.\n\nCopy the folder path and open Device Manager now?","Los archivos coinciden con sus huellas registradas. Esto no garantiza autenticidad ni compatibilidad.\n\nUtilice solo controladores de confianza.\n\n1. Abra Administrador de dispositivos.\n2. Seleccione el dispositivo correcto.\n3. Pulse Actualizar controlador.\n4. Seleccione Buscar controladores en mi equipo.\n5. Seleccione la carpeta revisada.\n6. Permita que Windows valide el controlador.\n\nCopiar la ruta y abrir Administrador de dispositivos?")+"\n\n"+packageFolder;
   // Declining records "Reviewed - not launched" and leaves both the clipboard and Device Manager
   // untouched.
   if(MessageBox.Show(this,prompt,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes){status="Reviewed - not launched";return;}
   // The code installs nothing. It copies the folder path and opens Device Manager, and the update
   // itself is left to the technician.
   Clipboard.SetText(packageFolder);OpenDeviceManager();
   Append("[OK] Package folder copied to clipboard.");Append("Device Manager launch requested.");
   Append("Automatic driver installation: DISABLED");Append("Installation outcome: NOT VERIFIED");
   status="Manual driver review prepared";
  }
  catch(Exception exception){Append("[ERROR] "+exception.Message);}
  finally{try{if(!OperationHistoryService.Record("Controlled Driver Installation","Manual Driver Installation Review","Verified Driver Backup",status,started,null,out string history))Append("[HISTORY] "+history);}catch(Exception exception){Append("[HISTORY] "+exception.Message);}finally{busy=false;IsEnabled=true;}}
 }
 /// <summary>
 /// Both mmc.exe and the Device Manager console file are taken from the Windows system directory by
 /// full path rather than found through the search path. ArgumentList quotes the console path if it
 /// contains spaces.
 /// </summary>
 private static void OpenDeviceManager()
 {
  ProcessStartInfo info=new()
  {
   FileName=Path.Combine(Environment.SystemDirectory,"mmc.exe"),
   UseShellExecute=true,
   WorkingDirectory=Environment.SystemDirectory
  };
  info.ArgumentList.Add(Path.Combine(Environment.SystemDirectory,"devmgmt.msc"));
  using var process=Process.Start(info);
 }
 /// <summary>
 /// Opens the Windows Update settings page through its ms-settings URI, which needs shell execution
 /// to resolve.
 /// </summary>
 private static void OpenWindowsUpdate(){ProcessStartInfo info=new(){FileName="ms-settings:windowsupdate",UseShellExecute=true};using var process=Process.Start(info);}
 private void ExportReport()
 {
  // Export needs a completed scan and an explicit Yes to the warning about hardware identifiers,
  // and No is the default.
  if(report is null){Append(Local("Complete a driver scan first.","Realice primero un analisis."));return;}if(MessageBox.Show(this,Local("The report contains device and hardware identifiers. Export only with the computer owner's permission.","El informe contiene identificadores de hardware. Exporte solo con permiso del propietario."),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
  // The file name carries a local yyyyMMdd-HHmmss stamp, while the capture time inside the report
  // is written in UTC with the "u" format. The file is written as UTF-8 without a byte-order mark,
  // and it lists every scanned row regardless of the current search filter.
  var dialog=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="Zenvalor-DriverReport-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt",OverwritePrompt=true};if(dialog.ShowDialog(this)!=true)return;var builder=new StringBuilder();builder.AppendLine("ZENVALOR SOFTWARE INSTALLER PRO");builder.AppendLine("DRIVER MANAGEMENT REPORT");builder.AppendLine("Developed by Alex Morgan");builder.AppendLine("Captured UTC: "+report.CapturedAtUtc.ToString("u"));builder.AppendLine();builder.AppendLine("DRIVER INVENTORY");foreach(var item in report.Drivers){builder.AppendLine($"{item.DeviceName} | {item.Manufacturer} | {item.DriverVersion} | {item.DriverDate} | {item.InfName} | {item.SignatureStatus}");builder.AppendLine("Device ID: "+item.DeviceID);}builder.AppendLine();builder.AppendLine("PROBLEM DEVICES");foreach(var item in report.ProblemDevices){builder.AppendLine($"{item.Name} | {item.ConfigManagerErrorCode} | {item.ProblemDescription}");builder.AppendLine(item.HardwareIdentifiers);}builder.AppendLine();builder.AppendLine("Signature status is reported by Windows.");builder.AppendLine("Driver changes performed by scan: NONE");File.WriteAllText(dialog.FileName,builder.ToString(),new UTF8Encoding(false));Append("[OK] Report exported.");Append(dialog.FileName);
 }
}
