/*
 * Builds, in code, the recovery centre for the verified copies that the leftover manager keeps in
 * quarantine. It lists QuarantineRecoveryService's inventory, verifies the selected copy against
 * its recorded SHA-256 and recovers it into a folder of the user profile chosen by the technician.
 * Every action runs through RunOperationAsync, which takes the global operation lease, disables
 * the window and records the outcome in the operation history. Nothing is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Services;

namespace ValsaNex.Views;

/// <summary>
/// Refresh, verify and recover all go through RunOperationAsync, so the busy flag, the global lease
/// and the disabled window change together. The Closing handler reads that same flag. Close is the
/// one button that bypasses it.
/// </summary>
public sealed class QuarantineRecoveryWindow:Window
{
 private readonly DataGrid inventory=new();
 private readonly TextBox output=new();
 /// <summary>
 /// This is true only while RunOperationAsync runs an action. It blocks a second operation from
 /// this window and cancels any attempt to close.
 /// </summary>
 private bool busy;

 public QuarantineRecoveryWindow()
 {
  Title=Local("ZENVALOR - Recovery Centre","ZENVALOR - Centro de recuperacion");Width=1100;Height=720;MinWidth=700;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Colour("#111722");Foreground=Brushes.White;
  var root=new DockPanel{Margin=new Thickness(22),LastChildFill=true};
  var header=new StackPanel();
  header.Children.Add(new TextBlock{Text="ZENVALOR",FontSize=28,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
  header.Children.Add(new TextBlock{Text="SOFTWARE INSTALLER PRO",Foreground=Colour("#9CAEC6")});
  header.Children.Add(new TextBlock{Text=Local("Quarantine Recovery Centre","Centro de recuperacion de cuarentena"),FontSize=24,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,15,0,5)});
  header.Children.Add(new TextBlock{Text=Local("Recovery copies are exported to a folder in your user profile. Originals are never restored in place.","Las copias se exportan a una carpeta de su perfil. Los originales nunca se restauran en su lugar."),Foreground=Colour("#9CAEC6"),TextWrapping=TextWrapping.Wrap});
  var actions=new WrapPanel{Margin=new Thickness(0,12,0,8)};
  // Refresh is wrapped here directly. Verify and recover check the selection first and wrap only
  // the service call, so an empty selection logs a hint without taking the lease or writing
  // history.
  Button(actions,Local("Refresh inventory","Actualizar inventario"),()=>RunOperationAsync("Quarantine Inventory",ReloadAsync));
  Button(actions,Local("Verify selected copy","Verificar copia seleccionada"),VerifySelectedAsync);
  // Passing true only changes the colours, giving a gold button with black text.
  Button(actions,Local("Recover selected copy","Recuperar copia seleccionada"),RecoverSelectedAsync,true);
  Button(actions,Local("Close","Cerrar"),()=>{Close();return Task.CompletedTask;});
  header.Children.Add(actions);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var footer=new StackPanel();
  output.IsReadOnly=true;output.Background=Colour("#0D121C");output.Foreground=Colour("#DCE7F5");output.FontFamily=new FontFamily("Consolas");output.FontSize=12;output.Height=160;output.Padding=new Thickness(10);output.TextWrapping=TextWrapping.Wrap;output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
  footer.Children.Add(output);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
  inventory.AutoGenerateColumns=false;inventory.IsReadOnly=true;inventory.CanUserAddRows=false;inventory.SelectionMode=DataGridSelectionMode.Single;inventory.Margin=new Thickness(0,0,0,12);
  Column(Local("Application","Aplicacion"),nameof(QuarantineRecord.ApplicationName),180);Column(Local("Original path","Ruta original"),nameof(QuarantineRecord.OriginalPath),420);Column(Local("Bytes","Bytes"),nameof(QuarantineRecord.Bytes),90);Column(Local("Created UTC","Creado UTC"),nameof(QuarantineRecord.CreatedAt),160);Column("ID",nameof(QuarantineRecord.Id),250);
  root.Children.Add(inventory);Content=root;
  // Closing is cancelled while an operation runs, so the window cannot go away between taking and
  // releasing the lease.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
  // The first load uses the same path as Refresh. If another operation holds the global lease, it
  // returns without a message and the grid stays empty until Refresh is pressed.
  Loaded+=async(_,_)=>await RunOperationAsync("Quarantine Inventory",ReloadAsync);
 }

 /// <summary>
 /// Columns bind by property name taken from nameof. A renamed QuarantineRecord property then fails
 /// to compile instead of leaving an empty column.
 /// </summary>
 private void Column(string title,string property,double width)=>inventory.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property),Width=new DataGridLength(width)});

 private void Button(WrapPanel panel,string title,Func<Task> action,bool primary=false)
 {
  var button=new Button{Content=title,Background=Colour(primary?"#E5BC66":"#293548"),Foreground=primary?Brushes.Black:Brushes.White,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,0,8,8)};
  // Any exception that escapes an action, such as one thrown before RunOperationAsync is reached,
  // is written to the console instead of leaving the async event handler.
  button.Click+=async(_,_)=>{try{await action();}catch(Exception ex){Append("[ERROR] "+ex.Message);}};
  panel.Children.Add(button);
 }

 /// <summary>
 /// Each line is prefixed with local time, for example "[14:05:09] ", and the console scrolls to
 /// show it.
 /// </summary>
 private void Append(string message){output.AppendText($"[{DateTime.Now:HH:mm:ss}] "+message+Environment.NewLine);output.ScrollToEnd();}

 private async Task ReloadAsync()
 {
  // The inventory is read on a thread pool thread. The continuation comes back to the UI thread,
  // where the grid's ItemsSource is replaced.
  RecoveryInventory loaded=await Task.Run(QuarantineRecoveryService.LoadInventory);
  inventory.ItemsSource=loaded.Records;
  Append(Local("Recovery copies found: ","Copias encontradas: ")+loaded.Records.Count);
  // Only the first 100 warnings are printed, so an inventory with many bad entries cannot flood
  // the console.
  foreach(string warning in loaded.Warnings.Take(100))Append("[WARNING] "+warning);
 }

 private async Task VerifySelectedAsync()
 {
  // The record is captured before the lambda, so changing the selection during verification does
  // not change which copy is reported.
  if(inventory.SelectedItem is not QuarantineRecord record){Append(Local("Select a recovery copy first.","Seleccione una copia primero."));return;}
  await RunOperationAsync("Quarantine Verification",async()=>
  {
   using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));
   // The token cancels after two minutes. The ID and the MATCH or FAILED line are logged before
   // any exception.
   bool valid=await Task.Run(()=>QuarantineRecoveryService.VerifyAsync(record.Id,timeout.Token));
   Append("Recovery ID: "+record.Id);
   Append("Integrity: "+(valid?"MATCH":"FAILED"));
   // Throwing turns a mismatch into a failure. RunOperationAsync catches it, logs it as an error
   // and records "Failed" instead of "Completed" in history.
   if(!valid)throw new InvalidOperationException("Recovery copy integrity verification failed.");
  });
 }

 private async Task RecoverSelectedAsync()
 {
  // This check comes before the folder dialog, so no dialog opens while something runs.
  // RunOperationAsync checks again because the state can change while the dialog is open.
  if(busy||GlobalOperationManager.IsBusy)return;
  if(inventory.SelectedItem is not QuarantineRecord record){Append(Local("Select a recovery copy first.","Seleccione una copia primero."));return;}
  var dialog=new Microsoft.Win32.OpenFolderDialog{Title=Local("Select a folder in your user profile","Seleccione una carpeta de su perfil")};
  // A cancelled or dismissed dialog returns false or null and ends here, without taking the lease
  // or writing history.
  if(dialog.ShowDialog(this)!=true)return;
  string destination=dialog.FolderName;
  await RunOperationAsync("Quarantine Recovery",async()=>
  {
   using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(5));
   // Recovery gets five minutes. The string that RecoverAsync returns is logged unchanged, after
   // the original path.
   string recovered=await Task.Run(()=>QuarantineRecoveryService.RecoverAsync(record.Id,destination,timeout.Token));
   Append("[OK] "+Local("Verified recovery copy exported.","Copia verificada exportada."));
   Append(Local("Original path: ","Ruta original: ")+record.OriginalPath);
   Append(recovered);
  });
 }

 private async Task RunOperationAsync(string operation,Func<Task> action)
 {
  if(busy||GlobalOperationManager.IsBusy)return;
  // TryAcquire gives null while another holder has the lease. The using releases the lease only
  // after the finally block has written history and re-enabled the window.
  using var lease=GlobalOperationManager.TryAcquire(operation);
  if(lease is null)return;
  // result stays "Failed" unless the action finishes without throwing. started is taken in UTC for
  // the history record.
  busy=true;IsEnabled=false;var started=DateTime.UtcNow;string result="Failed";
  try{await action();result="Completed";}
  catch(Exception ex){Append("[ERROR] "+ex.Message);}
  finally
  {
   // The history write has its own try, so a failed or throwing write is only logged. It never
   // replaces the operation's outcome or skips resetting busy and IsEnabled.
   try{if(!OperationHistoryService.Record("Recovery Centre",operation,"Leftover Quarantine",result,started,null,out string historyError))Append("[HISTORY] "+historyError);}
   catch(Exception ex){Append("[HISTORY] "+ex.Message);}
   finally{busy=false;IsEnabled=true;}
  }
 }

 /// <summary>
 /// Parses a "#RRGGBB" string through BrushConverter and casts the result to a Brush.
 /// </summary>
 private static Brush Colour(string hex)=>(Brush)new BrushConverter().ConvertFromString(hex)!;
 /// <summary>
 /// Any language value other than "es" shows the English text.
 /// </summary>
 private string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;
}
