/*
 * Lets a technician pick installed Windows Installer applications from a searchable grid, has a
 * service assess the selection, and then removes the reviewable ones one after another. Inventory
 * from BatchUninstallerService.LoadInventory is wrapped in QueueRow objects. The checked rows go
 * to BatchUninstallerService.PrepareQueue, whose reviewable items become preparedQueue, and each
 * of those is passed to BatchUninstallExecutionService.ExecuteOneAsync in turn. A checkbox change
 * empties preparedQueue, so execution needs a new preparation after the selection is edited.
 * Refresh, preparation and execution all run through RunOperationAsync, which takes a
 * GlobalOperationManager lease, disables the window and records the outcome with
 * OperationHistoryService.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Services;

namespace ValsaNex.Views;

public sealed class BatchUninstallerWindow : Window
{
    /// <summary>
    /// True while RunOperationAsync is running an action; it blocks a second operation and cancels
    /// window closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by the stop button and read between applications, so a removal already started is never
    /// interrupted.
    /// </summary>
    private bool stopAfterCurrent;
    /// <summary>
    /// Guards the stop button handler so a click outside sequential execution does nothing.
    /// </summary>
    private bool batchExecutionActive;
    /// <summary>
    /// The WrapPanel holding the four action buttons, kept so execution can disable them as a group
    /// while leaving the stop button usable.
    /// </summary>
    private FrameworkElement? batchActions;
    private void UpdateBatchProgress(int completed,int total)
    {
        // Maximum is kept at least 1 so an empty queue does not give the bar a zero range; Value
        // is clamped to total.
        batchProgress.Maximum=Math.Max(1,total);
        batchProgress.Value=Math.Min(completed,total);
        // Rounded share of verified removals, for example 3 of 7 gives 300/7 = 42.86, shown as
        // 43%; zero total shows 0% instead of dividing by zero.
        var percent=total==0?0:(int)Math.Round(completed*100.0/total);
        batchProgressText.Text=Local("Verified removals: ","Desinstalaciones verificadas: ")+completed+"/"+total+" ("+percent+"%)";
    }

    private static Brush Colour(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Any language code other than "es" falls back to the English text.
    /// </summary>
    private string Local(string en,string es) => LanguageService.CurrentLanguage=="es"?es:en;

    private readonly DataGrid inventory=new();
    private readonly TextBox search=new();
    private readonly TextBox output=new();
    private readonly TextBlock statistics=new();
    private List<QueueRow> rows=[];
    /// <summary>
    /// Only the items the last preparation marked ReadyForReview; this is the sole input to
    /// execution.
    /// </summary>
    private List<BatchUninstallPlanItem> preparedQueue=[];
    private readonly Button stopQueueButton=new();
    private readonly ProgressBar batchProgress=new();
    private readonly TextBlock batchProgressText=new();

    public BatchUninstallerWindow()
    {
        Title=Local("ZENVALOR - Professional Batch Uninstaller","ZENVALOR - Desinstalador multiple profesional");Width=1250;Height=850;MinWidth=750;MinHeight=550;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=Colour("#111722");Foreground=Brushes.White;
        var root=new DockPanel{Margin=new Thickness(22),LastChildFill=true};
        var top=new StackPanel();
        top.Children.Add(new TextBlock{Text="ZENVALOR",FontSize=30,FontWeight=FontWeights.Bold,Foreground=Colour("#E5BC66")});
        top.Children.Add(new TextBlock{Text="SOFTWARE INSTALLER PRO",Foreground=Colour("#9CAEC6")});
        top.Children.Add(new TextBlock{Text=Local("Professional Batch Uninstaller","Desinstalador multiple profesional"),FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,15,0,8)});
        top.Children.Add(new TextBlock{Text=Local("Prepare a verified MSI uninstall queue. No applications are removed during preparation.","Prepare una cola MSI verificada. No se eliminan aplicaciones durante la preparacion."),Foreground=Colour("#9CAEC6"),TextWrapping=TextWrapping.Wrap});
        top.Children.Add(new TextBlock{Text=Local("Search installed applications","Buscar aplicaciones instaladas"),Foreground=Colour("#E5BC66"),Margin=new Thickness(0,12,0,5)});
        search.Background=Colour("#202C3E");search.Foreground=Brushes.White;search.BorderBrush=Colour("#35445B");search.Padding=new Thickness(9);search.MinHeight=35;search.TextChanged+=(_,_)=>ApplyFilter();
        top.Children.Add(search);
        statistics.Foreground=Colour("#70D6A4");statistics.Margin=new Thickness(0,10,0,10);top.Children.Add(statistics);
        var actions=new WrapPanel();
        AddButton(actions,Local("Refresh applications","Actualizar aplicaciones"),RefreshAsync);
        AddButton(actions,Local("Clear selection","Limpiar seleccion"),()=>{foreach(var row in rows)row.IsSelected=false;return Task.CompletedTask;});
        AddButton(actions,Local("Prepare uninstall queue","Preparar cola de desinstalacion"),PrepareQueueAsync,true);
        AddButton(actions,Local("Execute verified queue","Ejecutar cola verificada"),ExecutePreparedQueueAsync,true);
        top.Children.Add(actions);
        batchActions=actions;
        var progressPanel=new StackPanel{Margin=new Thickness(0,8,0,8)};
        batchProgressText.Foreground=Colour("#E5BC66");batchProgressText.Margin=new Thickness(0,0,0,5);batchProgressText.Text=Local("No active batch operation.","No hay operaciones activas.");
        progressPanel.Children.Add(batchProgressText);
        batchProgress.Height=12;batchProgress.Minimum=0;batchProgress.Maximum=100;batchProgress.Value=0;batchProgress.Foreground=Colour("#70D6A4");
        progressPanel.Children.Add(batchProgress);
        stopQueueButton.Content=Local("Stop After Current Application","Detener despues de la aplicacion actual");
        stopQueueButton.Background=Colour("#8A3434");stopQueueButton.Foreground=Brushes.White;stopQueueButton.Padding=new Thickness(15,10,15,10);
        stopQueueButton.Margin=new Thickness(0,8,0,0);stopQueueButton.IsEnabled=false;stopQueueButton.HorizontalAlignment=HorizontalAlignment.Left;
        // The button disables itself once clicked, so the request is logged only once; the loop
        // honours it before the next confirmation prompt.
        stopQueueButton.Click+=(_,_)=>{if(!batchExecutionActive)return;stopAfterCurrent=true;stopQueueButton.IsEnabled=false;Append(Local("Stop requested. The active uninstaller will be allowed to finish.","Detencion solicitada. Se permitira finalizar la operacion actual."));};
        progressPanel.Children.Add(stopQueueButton);
        top.Children.Add(progressPanel);
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);

        var bottom=new StackPanel();
        bottom.Children.Add(new TextBlock{Text=Local("Batch Uninstaller Console","Consola del desinstalador multiple"),Foreground=Colour("#E5BC66"),Margin=new Thickness(0,10,0,6)});
        output.IsReadOnly=true;output.Background=Colour("#0D121C");output.Foreground=Colour("#DCE7F5");output.FontFamily=new FontFamily("Consolas");output.FontSize=12;
        output.Height=155;output.Padding=new Thickness(10);output.TextWrapping=TextWrapping.Wrap;output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        bottom.Children.Add(output);
        bottom.Children.Add(new TextBlock{Text="Developed by Alex Sample",Foreground=Colour("#E5BC66"),Margin=new Thickness(0,12,0,0)});
        DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);

        // The grid as a whole is editable so the checkbox column can toggle, while every text
        // column added by AddColumn is read-only.
        inventory.AutoGenerateColumns=false;inventory.CanUserAddRows=false;inventory.CanUserDeleteRows=false;inventory.IsReadOnly=false;inventory.EnableRowVirtualization=true;
        // PropertyChanged update trigger pushes each checkbox click into QueueRow.IsSelected
        // immediately, which fires the queue invalidation handler.
        inventory.Columns.Add(new DataGridCheckBoxColumn{Header=Local("Select","Seleccionar"),Width=new DataGridLength(85),Binding=new System.Windows.Data.Binding(nameof(QueueRow.IsSelected)){Mode=System.Windows.Data.BindingMode.TwoWay,UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged}});
        AddColumn(Local("Application","Aplicacion"),nameof(QueueRow.Name),220);
        AddColumn(Local("Publisher","Editor"),nameof(QueueRow.Publisher),180);
        AddColumn(Local("Version","Version"),nameof(QueueRow.Version),100);
        AddColumn(Local("Scope","Ambito"),nameof(QueueRow.Scope),120);
        AddColumn(Local("MSI identity","Identidad MSI"),nameof(QueueRow.ProductCode),270);
        AddColumn(Local("Assessment","Evaluacion"),nameof(QueueRow.Assessment),300);
        inventory.Margin=new Thickness(0,6,0,0);root.Children.Add(inventory);

        Content=root;
        // Closing is refused while an operation is running, so a removal or history write is not
        // abandoned halfway.
        Closing+=(_,e)=>{if(busy)e.Cancel=true;};
        // The inventory loads as soon as the window appears, through the same guarded path as the
        // Refresh button.
        Loaded+=async(_,_)=>await RefreshAsync();
    }

    private void AddColumn(string title,string property,double width)
    {
        inventory.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property),IsReadOnly=true,Width=new DataGridLength(width)});
    }

    private void AddButton(WrapPanel panel,string title,Func<Task> action,bool primary=false)
    {
        var button=new Button
        {
            Content=title,
            Background=Colour(primary?"#E5BC66":"#293548"),
            Foreground=primary?Brushes.Black:Brushes.White,
            Padding=new Thickness(15,10,15,10),
            Margin=new Thickness(0,0,8,8)
        };
        // The async handler catches every exception from the action and logs it, so a failure
        // never escapes an async void event handler.
        button.Click+=async(_,_)=>
        {
            try
            {
                await action();
            }
            catch(Exception exception)
            {
                Append("[ERROR] "+exception.Message);
            }
        };
        panel.Children.Add(button);
    }

    private void Append(string message)
    {
        output.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        output.ScrollToEnd();
    }

    /// <summary>
    /// Drops the prepared plan and resets every row's assessment, so stale results cannot be
    /// executed after the selection or inventory changes.
    /// </summary>
    private void InvalidateQueue()
    {
        preparedQueue.Clear();
        foreach(var row in rows)row.Assessment=Local("Not reviewed","Sin revisar");
    }

    /// <summary>
    /// Grid row wrapper around a BatchUninstallCandidate; the display columns read through to the
    /// candidate, and only selection and assessment are stored here.
    /// </summary>
    private sealed class QueueRow : INotifyPropertyChanged
    {
        private bool selected;
        private string assessment="Not reviewed";
        public BatchUninstallCandidate Application{get;init;}=null!;
        public string Name=>Application.Name;
        public string Publisher=>Application.Publisher;
        public string Version=>Application.Version;
        public string ProductCode=>Application.ProductCode;
        public string Scope=>Application.Hive.ToString();
        /// <summary>
        /// Raises PropertyChanged only on a real change, so re-setting the same value does not
        /// invalidate the queue.
        /// </summary>
        public bool IsSelected{get=>selected;set{if(selected==value)return;selected=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(IsSelected)));}}
        /// <summary>
        /// Always raises PropertyChanged, even when the text is unchanged, so the grid refreshes
        /// the assessment column.
        /// </summary>
        public string Assessment{get=>assessment;set{assessment=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Assessment)));}}
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private void UpdateStatistics()
    {
        var selected=rows.Count(x=>x.IsSelected);
        // The limit shown here is a fixed 20, matching the check in PrepareQueueAsync.
        statistics.Text=Local("Applications: ","Aplicaciones: ")+rows.Count+" | "+Local("Selected: ","Seleccionadas: ")+selected+" | "+Local("Queue limit: ","Limite: ")+20;
    }

    private void ApplyFilter()
    {
        var query=search.Text.Trim();
        // An empty or blank query matches every row, because Contains with an empty string is
        // true. A new list is built on each keystroke. Hidden rows keep their selection and still
        // count toward the queue.
        inventory.ItemsSource=rows.Where(x=>x.Name.Contains(query,StringComparison.OrdinalIgnoreCase)||x.Publisher.Contains(query,StringComparison.OrdinalIgnoreCase)||x.ProductCode.Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
        UpdateStatistics();
    }

    private async Task RefreshAsync()
    {
        await RunOperationAsync("Batch Application Inventory",async()=>
        {
            // The token cancels after 90 seconds; what the service does on cancellation is up to
            // it.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var inventoryResult=await Task.Run(()=>BatchUninstallerService.LoadInventory(timeout.Token));
            // The old plan is discarded because the rows it refers to are replaced below.
            preparedQueue.Clear();
            rows=inventoryResult.Applications.Select(x=>new QueueRow{Application=x,Assessment=Local("Not reviewed","Sin revisar")}).ToList();
            // Each new row gets a handler, so any checkbox change clears the prepared queue and
            // recounts the selection.
            foreach(var row in rows)row.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(QueueRow.IsSelected)){InvalidateQueue();UpdateStatistics();}};
            ApplyFilter();
            Append("MSI applications detected: "+rows.Count);
            foreach(var warning in inventoryResult.Warnings)Append("[WARNING] "+warning);
        });
    }

    private async Task PrepareQueueAsync()
    {
        // Commits a checkbox edit the grid may still be holding, so the selection read next
        // includes the last click.
        inventory.CommitEdit(DataGridEditingUnit.Cell,true);
        inventory.CommitEdit(DataGridEditingUnit.Row,true);
        var selected=rows.Where(x=>x.IsSelected).Select(x=>x.Application).ToList();
        if(selected.Count==0){Append(Local("Select applications first.","Seleccione aplicaciones primero."));return;}
        // More than 20 selected items are rejected outright rather than truncated, and nothing is
        // prepared.
        if(selected.Count>20){Append(Local("Maximum queue size is 20 applications.","El limite es de 20 aplicaciones."));return;}
        await RunOperationAsync("Batch Queue Preparation",async()=>
        {
            // Clearing first means that if preparation fails, no older plan is left to execute.
            InvalidateQueue();
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var plan=await Task.Run(()=>BatchUninstallerService.PrepareQueue(selected,timeout.Token));
            // Only reviewable items are kept; blocked items appear in the log and grid but can
            // never reach execution.
            preparedQueue=plan.Where(x=>x.ReadyForReview).ToList();
            Append("------------------------------");
            foreach(var item in plan)
            {
                // Plan items are matched back to rows with == on the candidate; an item with no
                // matching row is only logged.
                var row=rows.FirstOrDefault(x=>x.Application==item.Application);
                if(row!=null)row.Assessment=item.Assessment;
                Append((item.ReadyForReview?"[REVIEWABLE] ":"[BLOCKED] ")+item.Application.Name);
                Append(item.Assessment);
            }
            Append("Reviewable applications: "+preparedQueue.Count);
            // Blocked count is derived as the whole plan minus the reviewable items.
            Append("Blocked applications: "+(plan.Count-preparedQueue.Count));
            Append("Applications uninstalled: NONE");
            Append("Queue execution: NOT ENABLED");
        });
    }

    private async Task ExecutePreparedQueueAsync()
    {
        // Checked before the confirmation dialog, so the technician is not asked to confirm while
        // another operation holds the lease.
        if(busy||GlobalOperationManager.IsBusy)return;
        inventory.CommitEdit(DataGridEditingUnit.Cell,true);inventory.CommitEdit(DataGridEditingUnit.Row,true);
        if(preparedQueue.Count==0){Append(Local("Prepare the uninstall queue first.","Prepare primero la cola de desinstalacion."));return;}
        // Snapshot of the applications, so later invalidation of preparedQueue does not change the
        // running loop.
        var queue=preparedQueue.Select(x=>x.Application).ToList();
        var queueSummary=string.Join("\n",queue.Select(x=>x.Name+" | "+x.Version));
        var warning=Local("Review this uninstall queue. Each application requires individual confirmation. Save your work and make sure any important data is backed up.","Revise esta cola. Cada aplicacion requiere confirmacion individual. Guarde su trabajo y realice copias de seguridad.")+"\n\n"+queueSummary;
        // No is the default button, so pressing Enter without reading declines the batch.
        if(MessageBox.Show(this,warning,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        await RunOperationAsync("Sequential Batch Uninstallation",async()=>
        {
            // RunOperationAsync disabled the whole window; it is re-enabled here and the
            // individual controls are disabled below, so only the stop button stays clickable.
            var completed=0;var attempted=0;stopAfterCurrent=false;batchExecutionActive=true;IsEnabled=true;
            if(batchActions!=null)batchActions.IsEnabled=false;inventory.IsEnabled=false;search.IsEnabled=false;stopQueueButton.IsEnabled=true;UpdateBatchProgress(0,queue.Count);
            try
            {
                foreach(var application in queue)
                {
                    // Checked before each prompt, so a stop requested during the previous removal
                    // ends the loop without asking about the next application.
                    if(stopAfterCurrent){Append(Local("Remaining queue stopped by technician.","Cola detenida por el tecnico."));break;}
                    var confirmation=Local("Uninstall this application now?","Desinstalar esta aplicacion ahora?")+"\n\n"+application.Name+"\n"+application.Publisher+"\n"+application.Version+"\n"+application.ProductCode;
                    // Declining any single application ends the whole remaining queue rather than
                    // skipping to the next one.
                    if(MessageBox.Show(this,confirmation,"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes){Append("Remaining queue cancelled.");break;}
                    attempted++;
                    var started=DateTime.UtcNow;int? exitCode=null;
                    var status="Failed";
                    var continueQueue=false;
                    try
                    {
                        Append("--------------------");
                        Append($"Processing {attempted}/{queue.Count}: {application.Name}");
                        using var validationTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));
                        // A new 90-second token is created for each application, so the limit does
                        // not accumulate across the queue.
                        var executionResult=await Task.Run(()=>BatchUninstallExecutionService.ExecuteOneAsync(application,validationTimeout.Token));
                        exitCode=executionResult.ExitCode;
                        status=executionResult.Assessment;
                        continueQueue=executionResult.ContinueQueue;
                        Append(status);
                        Append("Exit code: "+(exitCode?.ToString()??"Not executed"));
                        // Progress counts only removals the service verified; an uninstaller that
                        // exits but is not verified advances attempted but not completed.
                        if(executionResult.RemovalVerified)completed++;
                        UpdateBatchProgress(completed,queue.Count);
                    }
                    catch(System.ComponentModel.Win32Exception exception) when(exception.NativeErrorCode==1223)
                    {
                        status="Cancelled";
                        Append(status);
                    }
                    catch(Exception exception)
                    {
                        status="Failed: "+exception.Message;
                        Append(status);
                    }
                    finally
                    {
                        // The history record is written for every attempted application, whatever
                        // the outcome. A failed or throwing write forces the queue to stop, so no
                        // removal continues without a record.
                        try
                        {
                            if(!OperationHistoryService.Record(application.Name,"Batch Uninstallation","Windows Installer",status,started,exitCode,out var historyError))
                            {
                                continueQueue=false;
                                Append("[HISTORY] "+historyError);
                            }
                        }
                        catch(Exception exception)
                        {
                            continueQueue=false;
                            Append("[HISTORY] "+exception.Message);
                        }
                    }
                    if(stopAfterCurrent){Append(Local("Stop request honoured. No further applications will be started.","Solicitud atendida. No se iniciaran mas aplicaciones."));break;}
                    // continueQueue stays false unless the service returned true and history
                    // succeeded, so an exception in execution also halts the queue.
                    if(!continueQueue){Append("Queue stopped for manual review.");break;}
                }
            }
            finally
            {
                // Restores the controls and final progress even if the loop threw, so the window
                // is not left half-disabled.
                batchExecutionActive=false;stopQueueButton.IsEnabled=false;if(batchActions!=null)batchActions.IsEnabled=true;inventory.IsEnabled=true;search.IsEnabled=true;UpdateBatchProgress(completed,queue.Count);
                // The prepared queue is invalidated after every run, so the same plan cannot be
                // executed twice; Not attempted is queued minus attempted, for example 5 queued
                // and 2 attempted gives 3.
                InvalidateQueue();Append("--------------------");Append("BATCH EXECUTION SUMMARY");Append("Queued: "+queue.Count);Append("Attempted: "+attempted);Append("Removal verified: "+completed);Append("Not attempted: "+(queue.Count-attempted));Append("Automatic leftover deletion: DISABLED");Append("Refresh inventory before preparing another queue.");
            }
            // Throwing here makes RunOperationAsync log an error and record the operation as
            // Failed whenever fewer removals were verified than were queued.
            if(completed!=queue.Count)throw new InvalidOperationException("Queue ended before all removals were verified.");
        });
    }

    private async Task RunOperationAsync(string operation,Func<Task> action)
    {
        if(busy||GlobalOperationManager.IsBusy)return;
        // A null lease means another part of the program holds the global operation, and the
        // request is dropped without a message; disposing the lease at method end releases it.
        using var lease=GlobalOperationManager.TryAcquire(operation);
        if(lease==null)return;
        busy=true;IsEnabled=false;
        var started=DateTime.UtcNow;
        // Stays Failed unless the action returns normally, so a thrown exception is recorded as a
        // failure.
        var result="Failed";
        try
        {
            await action();
            result="Completed";
        }
        catch(Exception exception)
        {
            Append("[ERROR] "+exception.Message);
        }
        finally
        {
            // A failure while writing history is logged, not rethrown, and the inner finally
            // always clears busy and re-enables the window.
            try
            {
                if(!OperationHistoryService.Record("Professional Batch Uninstaller",operation,"MSI Inventory",result,started,null,out var error))
                    Append("[HISTORY] "+error);
            }
            catch(Exception exception)
            {
                Append("[HISTORY] "+exception.Message);
            }
            finally
            {
                busy=false;IsEnabled=true;
            }
        }
    }
}
