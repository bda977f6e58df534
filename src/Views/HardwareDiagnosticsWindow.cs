/*
 * Builds a hardware diagnostics window in code and runs read-only scans through
 * HardwareDiagnosticsService, either for every category or for the one chosen in the combo box.
 * Each scan fills a report whose sections go into a list; picking a section flattens its JSON
 * array into rows that the search box filters and the grid shows. Scans and the powercfg battery
 * report share the busy flag, the global operation lock and activeScan. The Cancel button and the
 * timeouts cancel activeScan, and each run records its outcome in the operation history when it
 * finishes. Closing the window is blocked while busy is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Services;

namespace ValsaNex.Views;

public sealed class HardwareDiagnosticsWindow : Window
{
    public HardwareDiagnosticsWindow()
    {
        // Local is evaluated once here, so all captions keep the language that was current when
        // the window was built.
        Title = Local("ZENVALOR - Advanced Hardware Diagnostics", "ZENVALOR - Diagnostico avanzado de hardware"); Width = 1280; Height = 880; MinWidth = 750; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Colour("#111722"); Foreground = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22), LastChildFill = true }; var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "ZENVALOR", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Colour("#E5BC66") }); header.Children.Add(new TextBlock { Text = "SOFTWARE INSTALLER PRO", Foreground = Colour("#9CAEC6") });
        header.Children.Add(new TextBlock { Text = Local("Advanced Hardware Diagnostics Centre", "Centro avanzado de diagnostico de hardware"), FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,15,0,8) });
        header.Children.Add(new TextBlock { Text = Local("Read-only Windows hardware inspection. Reported status does not guarantee hardware reliability.", "Inspeccion de hardware en modo lectura. El estado informado no garantiza su fiabilidad."), Foreground = Colour("#9CAEC6"), TextWrapping = TextWrapping.Wrap });
        statistics.Foreground = Colour("#70D6A4"); statistics.FontSize = 15; statistics.Margin = new Thickness(0,12,0,8); statistics.Text = Local("Ready for hardware inspection.", "Preparado para inspeccionar el hardware."); header.Children.Add(statistics);

        // Id is the key passed to ScanCategoryAsync and Name is the localized caption shown
        // through DisplayMemberPath.
        var items = new System.Collections.Generic.List<CategoryItem>
        {
            new("Computer", Local("Computer identity", "Identidad del equipo")), new("Processor", Local("Processor", "Procesador")),
            new("Memory", Local("Physical memory", "Memoria fisica")), new("MemorySlots", Local("Memory slots", "Ranuras de memoria")),
            new("Motherboard", Local("Motherboard", "Placa base")), new("Firmware", Local("BIOS and firmware", "BIOS y firmware")),
            new("Graphics", Local("Graphics adapters", "Adaptadores graficos")), new("Storage", Local("Physical disks", "Discos fisicos")),
            new("StorageHealth", Local("Storage health", "Estado de almacenamiento")), new("Volumes", Local("Local volumes", "Volumenes locales")),
            new("Battery", Local("Battery", "Bateria")), new("BatteryHealth", Local("Advanced battery health", "Estado avanzado de bateria")),
            new("BatteryCycles", Local("Battery charge cycles", "Ciclos de carga")),
            new("StorageReliability", Local("Storage reliability counters", "Contadores de fiabilidad")),
            new("ThermalZones", Local("ACPI thermal zones", "Zonas termicas ACPI")), new("FanInventory", Local("Cooling fan inventory", "Inventario de ventiladores")), new("TemperatureProbes", Local("Temperature probes", "Sensores de temperatura")), new("CoolingDevices", Local("Cooling devices", "Dispositivos de refrigeracion")), new("ThermalEvents", Local("Recent thermal events", "Eventos termicos recientes")),
            new("OperatingSystem", Local("Windows and resources", "Windows y recursos")), new("USB", Local("USB controllers", "Controladores USB")),
            new("NetworkAdapters", Local("Network adapters", "Adaptadores de red"))
        };
        // Selecting index 0 up front means the "scan selected category" button always has a
        // category to scan unless the user clears it.
        categories.ItemsSource = items; categories.DisplayMemberPath = "Name"; categories.SelectedIndex = 0; categories.Width = 280; categories.Height = 36; categories.HorizontalAlignment = HorizontalAlignment.Left; categories.Margin = new Thickness(0,5,0,8); header.Children.Add(categories);

        AddButton(actions, Local("Full hardware scan", "Analisis completo"), () => RunScanAsync(null), true);
        // With no CategoryItem selected the handler returns a completed task and does nothing.
        AddButton(actions, Local("Scan selected category", "Analizar categoria"), () => categories.SelectedItem is CategoryItem item ? RunScanAsync(item.Id) : Task.CompletedTask);
        AddButton(actions, Local("Export hardware report", "Exportar informe"), () => { ExportReport(); return Task.CompletedTask; });
        AddButton(actions, Local("Clear console", "Limpiar consola"), () => { output.Clear(); return Task.CompletedTask; });
        AddButton(actions, Local("Windows battery report", "Informe de bateria de Windows"), GenerateBatteryReportAsync);
        header.Children.Add(actions);
        var progressPanel = new DockPanel { Margin = new Thickness(0,6,0,12) };
        cancelButton.Content = Local("Cancel scan", "Cancelar analisis"); cancelButton.Background = Colour("#8A3434"); cancelButton.Foreground = Brushes.White; cancelButton.Padding = new Thickness(15,8,15,8); cancelButton.Margin = new Thickness(12,0,0,0); cancelButton.IsEnabled = false;
        // The button disables itself so cancellation is requested only once, and the running scan
        // or battery report then ends through its OperationCanceledException handler.
        cancelButton.Click += (_, _) => { if (activeScan is not null) { cancelButton.IsEnabled = false; activeScan.Cancel(); Append(Local("Cancellation requested.", "Cancelacion solicitada.")); } };
        DockPanel.SetDock(cancelButton, Dock.Right); progressPanel.Children.Add(cancelButton);
        scanProgress.Height = 12; scanProgress.Foreground = Colour("#70D6A4"); scanProgress.VerticalAlignment = VerticalAlignment.Center; scanProgress.Minimum = 0; scanProgress.Maximum = 100; scanProgress.Value = 0; progressPanel.Children.Add(scanProgress); header.Children.Add(progressPanel);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel(); footer.Children.Add(new TextBlock { Text = Local("Hardware Diagnostic Console", "Consola de diagnostico de hardware"), Foreground = Colour("#E5BC66"), Margin = new Thickness(0,10,0,5) });
        output.IsReadOnly = true; output.Background = Colour("#0D121C"); output.Foreground = Colour("#DCE7F5"); output.FontFamily = new FontFamily("Consolas"); output.FontSize = 12; output.Height = 135; output.Padding = new Thickness(10); output.TextWrapping = TextWrapping.Wrap; output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; footer.Children.Add(output); footer.Children.Add(new TextBlock { Text = "Developed by Jordan Ellis", Foreground = Colour("#E5BC66"), Margin = new Thickness(0,12,0,0) });
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

        var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sections.Background = Colour("#202C3E"); sections.Foreground = Brushes.White; sections.BorderBrush = Colour("#35445B"); sections.Margin = new Thickness(0,0,12,0);
        sections.SelectionChanged += (_, _) => ShowSelectedSection(); Grid.SetColumn(sections, 0); body.Children.Add(sections);
        var detailPanel = new DockPanel { LastChildFill = true };
        var detailTools = new StackPanel(); assessment.Foreground = Colour("#E5BC66"); assessment.TextWrapping = TextWrapping.Wrap; assessment.Margin = new Thickness(0,0,0,8); assessment.Text = Local("Select a diagnostic section.", "Seleccione una seccion."); detailTools.Children.Add(assessment);
        search.Background = Colour("#202C3E"); search.Foreground = Brushes.White; search.BorderBrush = Colour("#35445B"); search.Padding = new Thickness(8); search.MinHeight = 34; search.ToolTip = Local("Filter property names and values", "Filtrar propiedades y valores"); search.Margin = new Thickness(0,0,0,8); search.TextChanged += (_, _) => ApplyDetailFilter(); detailTools.Children.Add(search); DockPanel.SetDock(detailTools, Dock.Top); detailPanel.Children.Add(detailTools);
        // Rows are built in code and the grid is display-only, so user edits, added rows and
        // deleted rows are all turned off.
        details.AutoGenerateColumns = false; details.IsReadOnly = true; details.CanUserAddRows = false; details.CanUserDeleteRows = false; details.EnableRowVirtualization = true;
        details.Columns.Add(new DataGridTextColumn { Header = Local("Record", "Registro"), Binding = new System.Windows.Data.Binding(nameof(DetailRow.Record)), Width = new DataGridLength(75) });
        details.Columns.Add(new DataGridTextColumn { Header = Local("Property", "Propiedad"), Binding = new System.Windows.Data.Binding(nameof(DetailRow.Property)), Width = new DataGridLength(240) });
        details.Columns.Add(new DataGridTextColumn { Header = Local("Value", "Valor"), Binding = new System.Windows.Data.Binding(nameof(DetailRow.Value)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        detailPanel.Children.Add(details); Grid.SetColumn(detailPanel, 1); body.Children.Add(detailPanel); root.Children.Add(body); Content = root;
        // Closing is refused while busy, because the scan and its finally block still update these
        // controls and the history after awaits.
        Closing += (_, e) => { if (busy) { e.Cancel = true; Append(Local("Cancel the active scan before closing.", "Cancele el analisis antes de cerrar.")); } };
        Append(Local("Ready. Choose a full or individual scan.", "Preparado. Seleccione un analisis."));
    }
    /// <summary>
    /// report holds the last scan result and is cleared when a new scan starts. detailRows is the
    /// unfiltered row list for the selected section. activeScan is the token source of the running
    /// operation, or null when idle. busy blocks re-entry from the buttons and from closing.
    /// </summary>
    private readonly ComboBox categories = new(); private readonly ListBox sections = new(); private readonly DataGrid details = new(); private readonly TextBox search = new(); private readonly TextBox output = new(); private readonly TextBlock statistics = new(); private readonly TextBlock assessment = new(); private readonly ProgressBar scanProgress = new(); private readonly Button cancelButton = new(); private readonly WrapPanel actions = new(); private HardwareDiagnosticReport? report; private System.Collections.Generic.List<DetailRow> detailRows = new(); private CancellationTokenSource? activeScan; private bool busy;
    /// <summary>
    /// Parses a hex string such as "#111722" into a brush through WPF's BrushConverter.
    /// </summary>
    private static Brush Colour(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Any language value other than "es" falls back to the English text.
    /// </summary>
    private string Local(string en,string es) => LanguageService.CurrentLanguage=="es" ? es : en;
    /// <summary>
    /// Every button ignores clicks while busy and routes any exception from its action to the
    /// console as an [ERROR] line. Validation throws in GenerateBatteryReportAsync are reported
    /// this way too.
    /// </summary>
    private void AddButton(WrapPanel panel,string title,Func<Task> action,bool primary=false){ var b=new Button{Content=title,Background=Colour(primary?"#E5BC66":"#293548"),Foreground=primary?Brushes.Black:Brushes.White,Padding=new Thickness(15,10,15,10),Margin=new Thickness(0,0,8,8)}; b.Click+=async(_,_)=>{if(busy)return;try{await action();}catch(Exception ex){Append("[ERROR] "+ex.Message);}}; panel.Children.Add(b); }
    /// <summary>
    /// Each line is stamped with local time as HH:mm:ss and the console scrolls to the end so the
    /// newest message stays visible.
    /// </summary>
    private void Append(string message){ output.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}"); output.ScrollToEnd(); }
    private async Task RunScanAsync(string? category)
    {
        // Returns silently if this window or any other operation already holds the shared lock.
        if(busy || GlobalOperationManager.IsBusy) return;
        // Cancellation comes either from the Cancel button through activeScan or from the 8-minute
        // timeout. Both end in the same OperationCanceledException handler, and both usings are
        // disposed only after the finally block runs.
        using var global=GlobalOperationManager.TryAcquire("Hardware Diagnostic Scan"); if(global is null) return; using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(8)); activeScan=cancellation;
        busy=true; actions.IsEnabled=categories.IsEnabled=false; cancelButton.IsEnabled=true; scanProgress.IsIndeterminate=true; scanProgress.Value=0;
        // The previous report is discarded first, so a failed or cancelled scan leaves nothing to
        // export.
        report=null; sections.Items.Clear(); detailRows.Clear(); details.ItemsSource=null; assessment.Text=Local("Diagnostic scan in progress.","Diagnostico en curso."); statistics.Text=Local("Scanning hardware...","Analizando hardware...");
        var started=DateTime.UtcNow; var status="Failed";
        try
        {
            // Progress<string> is created on the UI thread, so messages reported from the
            // background scan are posted back to it before they are appended.
            var progress=new Progress<string>(message=>Append(message));
            // A single-category scan gets no progress messages and is wrapped in a new one-section
            // report stamped with the current UTC time, so RefreshReport and export treat both
            // paths alike.
            if(category is null) report=await Task.Run(()=>HardwareDiagnosticsService.ScanAsync(progress,cancellation.Token)); else { var section=await Task.Run(()=>HardwareDiagnosticsService.ScanCategoryAsync(category,cancellation.Token)); report=new(DateTime.UtcNow,new System.Collections.Generic.List<HardwareDiagnosticSection>{section}); }
            RefreshReport(); status=report.Complete?"Completed":"Completed with unavailable sections"; Append(status); scanProgress.IsIndeterminate=false; scanProgress.Value=100;
        }
        catch(OperationCanceledException){ status="Cancelled or timed out"; statistics.Text=Local("Scan cancelled or timed out.","Analisis cancelado o tiempo agotado."); Append(status); scanProgress.Value=0; }
        catch(Exception ex){ statistics.Text=Local("Diagnostic scan failed.","Error de diagnostico."); Append("[ERROR] "+ex.Message); scanProgress.Value=0; }
        finally { scanProgress.IsIndeterminate=false; activeScan=null; try{ if(!OperationHistoryService.Record("Advanced Hardware Diagnostics","Hardware Diagnostic Scan","Windows CIM",status,started,null,out var warn)) Append("[HISTORY] "+warn); }catch(Exception ex){Append("[HISTORY] "+ex.Message);} finally { busy=false; actions.IsEnabled=categories.IsEnabled=true; cancelButton.IsEnabled=false; } }
    }
    /// <summary>
    /// Rebuilds the section list from report and updates the summary line.
    /// </summary>
    private void RefreshReport()
    {
        // Each ListBoxItem keeps its section in Tag, which ShowSelectedSection reads back. Failed
        // sections get the "[!]" prefix and the amber colour.
        if(report is null) return; sections.Items.Clear(); foreach(var section in report.Sections){sections.Items.Add(new ListBoxItem{Content=(section.Successful?"[OK] ":"[!] ")+section.Title,Tag=section,Padding=new Thickness(8),Foreground=section.Successful?Colour("#70D6A4"):Colour("#E5BC66")});}
        statistics.Text=Local("Completed queries: ","Consultas completadas: ")+report.SuccessfulSections+"/"+report.Sections.Count+" | "+Local("Unavailable or failed: ","No disponibles o fallidas: ")+report.FailedSections;
        // Setting SelectedIndex raises SelectionChanged, which fills the grid with the first
        // section.
        if(sections.Items.Count>0) sections.SelectedIndex=0;
    }
    /// <summary>
    /// Turns a JSON value into display text by property name. Null becomes "Not reported", known
    /// numeric properties get units, and anything unmatched falls back to the raw JSON text.
    /// </summary>
    private static string FormatValue(string property,System.Text.Json.JsonElement value)
    {
        if(value.ValueKind==System.Text.Json.JsonValueKind.Null)return "Not reported";
        if(value.ValueKind==System.Text.Json.JsonValueKind.Number&&value.TryGetDouble(out var number))
        {
            // For example, a CriticalTripCelsius of 95.5 shows as "95.50 °C".
            if(property is "CriticalTripCelsius" or "PassiveTripCelsius" or "CriticalMarginCelsius") return number.ToString("F2")+" °C";
            // A zero reading is shown as unconfirmed, because a zero temperature is treated here
            // as possibly unsupported rather than as a real value.
            if(property=="TemperatureCelsius") return number!=0?number.ToString("F2")+" °C":"0 °C (support unconfirmed)";
            if(property is "EstimatedHealthPercent" or "EstimatedWearPercent" or "WearPercent") return number.ToString("F2")+"%";
            if(property is "TemperatureCelsius" or "MaximumTemperatureCelsius") return number!=0?number+" °C":"0 (support unconfirmed)";
            if(property=="PowerOnHours") return number+" hours";
            // Only values strictly between 0 and uint.MaxValue count as real capacities; 0 or the
            // maximum shows "Unavailable". For example, 50000 shows "50000 (reported capacity
            // units)".
            if(property is "DesignedCapacity" or "FullChargedCapacity") return number is >0 and < uint.MaxValue ? number.ToString("F0")+" (reported capacity units)":"Unavailable";
        }
        // Numbers not matched above reach this block. TryGetUInt64 fails for negatives and
        // fractions, so those fall through to the raw text.
        if(value.ValueKind==System.Text.Json.JsonValueKind.Number&&value.TryGetUInt64(out var raw))
        {
            // These properties are in bytes. For example, 536870912000 becomes "500.00 GiB
            // (536870912000 bytes)".
            if(property is "Capacity" or "Size" or "FreeSpace" or "TotalPhysicalMemory") return (raw/(1024.0*1024*1024)).ToString("F2")+" GiB ("+raw+" bytes)";
            // These properties are in KiB. For example, 16777216 divided by 1048576 gives "16.00
            // GiB (16777216 KiB)".
            if(property is "TotalVisibleMemorySize" or "FreePhysicalMemory" or "TotalVirtualMemorySize" or "FreeVirtualMemory" or "MaxCapacity" or "MaxCapacityEx") return (raw/(1024.0*1024)).ToString("F2")+" GiB ("+raw+" KiB)";
            if(property is "CurrentClockSpeed" or "MaxClockSpeed") return raw+" MHz"; if(property is "LoadPercentage" or "EstimatedChargeRemaining") return raw+"%"; if(property=="CurrentRefreshRate") return raw+" Hz";
        }
        return value.ToString();
    }
    private void ShowSelectedSection()
    {
        // An empty selection, such as after the list is cleared for a new scan, empties the grid.
        detailRows=new(); if(sections.SelectedItem is not ListBoxItem { Tag: HardwareDiagnosticSection section }){details.ItemsSource=null;return;}
        assessment.Text=section.Title+" | "+section.Assessment;
        // The record number goes up for every array element, including ones that are not objects,
        // so it matches the element's 1-based position. Data that is not an array produces no
        // rows.
        if(section.Data is { ValueKind: System.Text.Json.JsonValueKind.Array } array)
        { int record=0; foreach(var resource in array.EnumerateArray()){record++; if(resource.ValueKind==System.Text.Json.JsonValueKind.Object) foreach(var property in resource.EnumerateObject()) detailRows.Add(new(record,property.Name,FormatValue(property.Name,property.Value)));}}
        // Clearing the search resets the filter, so a newly selected section shows all its rows.
        search.Clear(); ApplyDetailFilter();
    }
    private void ApplyDetailFilter()
    {
        // The query is trimmed, so a search made only of spaces behaves like an empty one.
        var query=search.Text.Trim();
        // An empty query matches every row because Contains("") is true. ToList takes a snapshot
        // for the grid.
        details.ItemsSource=detailRows.Where(x=>x.Property.Contains(query,StringComparison.OrdinalIgnoreCase)||x.Value.Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();
    }
    /// <summary>
    /// Runs powercfg /batteryreport into a folder the user picks, after consent and path checks.
    /// </summary>
    private async Task GenerateBatteryReportAsync()
    {
        // The consent prompt defaults to No, so pressing Enter or closing the prompt cancels the
        // report.
        if(busy||GlobalOperationManager.IsBusy)return;
        if(MessageBox.Show(this,Local("Generate a Windows battery report? It may contain computer identifiers and historical battery usage information. Keep the report private.","Generar un informe de bateria? Puede contener identificadores e historial de uso. Mantenga el informe privado."),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        var destinationDialog=new Microsoft.Win32.OpenFolderDialog{Title=Local("Select battery report destination","Seleccione el destino del informe")};
        if(destinationDialog.ShowDialog(this)!=true)return;
        var directory=Path.GetFullPath(destinationDialog.FolderName);
        var root=Path.GetPathRoot(directory);
        // Rejects UNC paths and any drive that is not a fixed local disk. The IOException reaches
        // the console through AddButton's handler.
        if(string.IsNullOrWhiteSpace(root)||directory.StartsWith(@"\\",StringComparison.Ordinal)||new DriveInfo(root).DriveType!=DriveType.Fixed)throw new IOException("Select a local fixed drive.");
        // Checks the chosen folder and every ancestor up to the root, where GetDirectoryName
        // returns null and ends the loop. Any reparse point, such as a junction or symlink, stops
        // the report.
        for(var probe=directory;!string.IsNullOrEmpty(probe);probe=Path.GetDirectoryName(probe))if((File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new IOException("Filesystem links are not supported.");
        // The timestamp plus a GUID in "N" format makes the name unique enough that the existence
        // check below rarely triggers.
        var destination=Path.Combine(directory,$"Zenvalor-BatteryReport-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.html");
        if(File.Exists(destination)||Directory.Exists(destination))throw new IOException("Report destination already exists.");
        // The shared lock is taken only after the dialogs, so the prompts don't hold it. If
        // another operation holds it, the method returns quietly.
        using var global=GlobalOperationManager.TryAcquire("Native Battery Report");if(global is null)return;
        // exitCode stays null unless the process finishes, and the history records it as given.
        busy=true;actions.IsEnabled=categories.IsEnabled=false;scanProgress.IsIndeterminate=true;var started=DateTime.UtcNow;var status="Failed";int? exitCode=null;
        try
        {
            // The same source handles the 90-second timeout and the Cancel button through
            // activeScan.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));activeScan=timeout;cancelButton.IsEnabled=true;
            var result=await Task.Run(async()=>
            {
                // The full path under the system directory is used, so a powercfg.exe found
                // elsewhere on PATH is never run.
                var powercfg=Path.Combine(Environment.SystemDirectory,"powercfg.exe");if(!File.Exists(powercfg))throw new FileNotFoundException("Powercfg is unavailable.");
                var startInfo=new System.Diagnostics.ProcessStartInfo{FileName=powercfg,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Environment.SystemDirectory};
                // ArgumentList quotes each item, so a destination path that contains spaces
                // reaches powercfg as one argument.
                startInfo.ArgumentList.Add("/batteryreport");startInfo.ArgumentList.Add("/output");startInfo.ArgumentList.Add(destination);
                timeout.Token.ThrowIfCancellationRequested();
                using var process=System.Diagnostics.Process.Start(startInfo)??throw new InvalidOperationException("Battery report process could not start.");
                // Both output pipes are read while waiting for exit, so the child can't stall on a
                // full pipe buffer.
                var stdout=process.StandardOutput.ReadToEndAsync(timeout.Token);var stderr=process.StandardError.ReadToEndAsync(timeout.Token);
                // WaitAsync makes the combined wait end at the timeout even if one of the inner
                // tasks ignores the token.
                try{await Task.WhenAll(stdout,stderr,process.WaitForExitAsync(timeout.Token)).WaitAsync(timeout.Token);}
                catch{try{if(!process.HasExited)process.Kill(true);}catch{}throw;}
                // Both reads have already completed here, so the awaits only unwrap their text.
                return(process.ExitCode,await stdout,await stderr);
            });
            // Item2 is standard output and Item3 is standard error. Error text is shown only when
            // it isn't blank.
            exitCode=result.ExitCode;Append(result.Item2);if(!string.IsNullOrWhiteSpace(result.Item3))Append(result.Item3);
            if(exitCode!=0)throw new IOException("Powercfg returned exit code "+exitCode);
            // A zero exit code is not enough; the file must also exist and be non-empty.
            if(!File.Exists(destination)||new FileInfo(destination).Length==0)throw new IOException("Battery report unavailable.");
            status="Battery report generated";Append("[OK] "+status);Append("Report location: "+destination);Append("Review design capacity, full charge capacity and battery usage history.");Append("Battery report was not opened automatically.");
        }
        catch(OperationCanceledException){status="Cancelled or timed out";Append(status);Append("An incomplete report may remain.");}
        catch(Exception ex){Append("[ERROR] "+ex.Message);}
        finally{activeScan=null;scanProgress.IsIndeterminate=false;try{if(!OperationHistoryService.Record("Windows Battery Report","Battery Diagnostics","Windows Powercfg",status,started,exitCode,out var warn))Append("[HISTORY] "+warn);}catch(Exception ex){Append("[HISTORY] "+ex.Message);}finally{busy=false;actions.IsEnabled=categories.IsEnabled=true;cancelButton.IsEnabled=false;}}
    }
    /// <summary>
    /// Writes the current report as text through the service's formatter after a consent prompt
    /// that defaults to No.
    /// </summary>
    private void ExportReport()
    {
        if(report is null){Append(Local("Complete a diagnostic scan first.","Realice primero un diagnostico."));return;}
        if(MessageBox.Show(this,Local("Export this hardware report? It contains computer specifications and configuration information. Obtain the owner's permission.","Exportar este informe? Contiene informacion del equipo. Obtenga permiso del propietario."),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        // The file name carries a local timestamp, and the dialog asks before overwriting an
        // existing file.
        var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="Zenvalor-HardwareReport-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt",OverwritePrompt=true};
        if(dialog.ShowDialog(this)!=true)return;
        // UTF8Encoding(false) writes UTF-8 without a byte order mark. Write failures go to the
        // console through AddButton's handler.
        var text=HardwareDiagnosticsService.CreateTextReport(report);File.WriteAllText(dialog.FileName,text,new System.Text.UTF8Encoding(false));Append("[OK] Hardware report exported.");Append(dialog.FileName);
    }
    /// <summary>
    /// Combo box entry: the scan key and the caption shown to the user.
    /// </summary>
    private sealed record CategoryItem(string Id, string Name);
    /// <summary>
    /// One grid row: the record number within the section's array, the property name and its
    /// formatted value.
    /// </summary>
    private sealed record DetailRow(int Record, string Property, string Value);
}
