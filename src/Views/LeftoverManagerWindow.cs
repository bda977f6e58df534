/*
 * Builds, entirely in code, a window that lists leftover candidates from a scan and lets the user
 * filter them, tick rows, export text reports, make recovery copies of ticked files and inspect
 * ticked files against a chosen install folder. Every action uses the shared items list. The
 * grid's checkbox writes IsSelected on each item, and each item's PropertyChanged refreshes the
 * selection line. Two Loaded handlers wrap the built content in extra DockPanels to add buttons on
 * top. Copying and inspection each take a lease from GlobalOperationManager and set a busy flag
 * that blocks closing and disables the window until they finish.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.IO;
using ValsaNex.Services;

namespace ValsaNex.Views;

public sealed class LeftoverManagerWindow : Window
{
    /// <summary>
    /// The caller's list reference is kept, so selection changes land on the caller's objects.
    /// Filters build new lists from it, while selection totals, recovery, inspection and exports
    /// read the whole list, including rows hidden by the filter.
    /// </summary>
    private readonly List<LeftoverReviewItem> items;
    private readonly DataGrid results = new();
    private readonly TextBox search = new();
    private readonly TextBlock summary = new();
    private readonly TextBlock selection = new();
    private readonly ComboBox typeFilter = new();
    private readonly string applicationName;
    private readonly List<string> warnings;
    /// <summary>
    /// Set from scanComplete; it only changes the wording of the summary line and the report
    /// header.
    /// </summary>
    private readonly bool complete;

    /// <summary>
    /// Parses a hex colour string with a new BrushConverter on each call.
    /// </summary>
    private static Brush Colour(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Picks Spanish only when LanguageService.CurrentLanguage is exactly "es"; any other value
    /// falls back to English. Strings are built once, so shown text does not follow a later
    /// language change.
    /// </summary>
    private string Local(string en, string es) =>
        ValsaNex.Services.LanguageService.CurrentLanguage == "es" ? es : en;

    public LeftoverManagerWindow(
        string appName,
        List<LeftoverReviewItem> candidates,
        List<string> scanWarnings,
        bool scanComplete,
        bool removalChecksPassed = false)
    {
        // Both handlers wrap Content and run in subscription order. The registry button is
        // therefore wrapped first and the inspect button ends up above it, with the original
        // layout below both.
        Loaded += AddRegistryNavigation;
        Loaded += AddLeftoverSafetyControls;
        // Cancels closing while an inspection is running, so the window cannot go away under the
        // awaited work; a second handler below does the same for recovery copies.
        Closing += (_, e) => { if (safetyInspectionBusy) e.Cancel = true; };
        applicationName = appName;
        items = candidates;
        warnings = scanWarnings;
        complete = scanComplete;
        Title = "ZENVALOR - Advanced Leftover Manager";
        Width = 1250; Height = 780; MinWidth = 720; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Colour("#111722");
        Foreground = Brushes.White;
        var root = new Grid{ Margin = new Thickness(22)};
        // Five rows: header, counts, filters, the star-sized grid that takes the spare height, and
        // the footer.
        foreach(var height in new GridLength[]{GridLength.Auto,GridLength.Auto,GridLength.Auto,new(1,GridUnitType.Star),GridLength.Auto}) root.RowDefinitions.Add(new RowDefinition{Height=height});
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "ZENVALOR", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Colour("#E5BC66") });
        header.Children.Add(new TextBlock { Text = "SOFTWARE INSTALLER PRO", Foreground = Colour("#9CAEC6") });
        header.Children.Add(new TextBlock { Text = Local("Advanced Leftover Manager", "Gestor avanzado de residuos"),
            FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 15, 0, 5) });
        header.Children.Add(new TextBlock { Text = appName, Foreground = Colour("#E5BC66"), FontSize = 16, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = Local("Potential leftovers only. Ownership is not established.", "Posibles residuos. La pertenencia no esta verificada."), Foreground = Colour("#9CAEC6"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        // Only this status line depends on removalChecksPassed; no action in the window is enabled
        // or blocked by it.
        header.Children.Add(new TextBlock{Text=removalChecksPassed ? Local("MSI removal checks passed. Ownership review required.","Desinstalacion MSI comprobada. Revisar pertenencia."):Local("Removal not verified. Cleaning blocked.","Desinstalacion no verificada. Limpieza bloqueada."),Foreground=removalChecksPassed ? Colour("#70D6A4") : Colour("#E5BC66"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)});
        root.Children.Add(header);
        // Counts are taken once here from the full list by the exact Type strings "File",
        // "Directory" and "Registry", and do not change with filtering or selection.
        var stats = new UniformGrid { Columns = 3, Margin = new Thickness(0, 15, 0, 12) };
        stats.Children.Add(CreateStat(Local("Files","Archivos"), items.Count(x => x.Type == "File").ToString()));
        stats.Children.Add(CreateStat(Local("Folders","Carpetas"), items.Count(x => x.Type == "Directory").ToString()));
        stats.Children.Add(CreateStat(Local("Registry keys","Claves del registro"), items.Count(x => x.Type == "Registry").ToString()));
        Grid.SetRow(stats, 1); root.Children.Add(stats);
        var filters = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        search.Background = Colour("#202C3E"); search.Foreground = Brushes.White; search.BorderBrush = Colour("#35445B"); search.Padding = new Thickness(10); search.ToolTip = Local("Search location or assessment", "Buscar ubicacion o evaluacion");
        filters.Children.Add(search);
        typeFilter.Margin = new Thickness(10, 0, 0, 0);
        // Entry order matters: ApplyFilter maps SelectedIndex 1, 2 and 3 to File, Directory and
        // Registry, and index 0 means no type filter.
        typeFilter.Items.Add(Local("All results","Todos")); typeFilter.Items.Add(Local("Files","Archivos")); typeFilter.Items.Add(Local("Folders","Carpetas")); typeFilter.Items.Add(Local("Registry","Registro")); typeFilter.SelectedIndex = 0;
        Grid.SetColumn(typeFilter, 1); filters.Children.Add(typeFilter);
        Grid.SetRow(filters, 2); root.Children.Add(filters);
        results.AutoGenerateColumns = false; results.CanUserAddRows = false; results.CanUserDeleteRows = false; results.CanUserReorderColumns = false;
        results.Background = Colour("#111722"); results.RowBackground = Colour("#202C3E"); results.AlternatingRowBackground = Colour("#192332");
        results.Foreground = Brushes.White; results.BorderBrush = Colour("#35445B"); results.GridLinesVisibility = DataGridGridLinesVisibility.None; results.RowHeight = 35;
        // A TwoWay binding with the PropertyChanged trigger writes IsSelected as soon as the box
        // toggles. That fires the item's PropertyChanged and updates the selection line.
        results.Columns.Add(new DataGridCheckBoxColumn { Header = Local("Select","Elegir"), Binding = new System.Windows.Data.Binding("IsSelected") { Mode=System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(65) });
        AddColumn(Local("Type","Tipo"), "Type", 0.6); AddColumn(Local("Location","Ubicacion"), "Location", 3); AddColumn(Local("Size","Tamano"), "SizeDisplay", 0.7); AddColumn(Local("Assessment","Evaluacion"), "Assessment", 1.7);
        Grid.SetRow(results, 3); root.Children.Add(results);
        var footer = new StackPanel{ Margin = new Thickness(0,12,0,0)};
        summary.Foreground = Colour("#9CAEC6"); summary.TextWrapping = TextWrapping.Wrap; selection.Foreground = Colour("#E5BC66"); selection.Margin = new Thickness(0,5,0,10);
        footer.Children.Add(summary); footer.Children.Add(selection);
        var actions = new WrapPanel();
        // Pending grid edits are committed first so a box still in edit mode is not written back
        // after the reset; clearing also covers rows hidden by the filter.
        AddButton(actions, Local("Clear selection","Limpiar seleccion"), () => { CommitSelection(); foreach (var item in items) item.IsSelected = false; UpdateSelection(); });
        AddButton(actions, Local("Export selected","Exportar seleccion"), () => Export(true));
        AddButton(actions, Local("Export all results","Exportar resultados"), () => Export(false));
        // Shows at most the first 100 warnings, while exported reports include all of them.
        AddButton(actions, Local("Scan warnings","Advertencias"), () => MessageBox.Show(this, warnings.Count == 0 ? Local("No warnings reported.","No hay advertencias.") : string.Join(Environment.NewLine, warnings.Take(100)), "ZENVALOR"));
        AddButton(actions, Local("Close","Cerrar"), Close);
        // The task is discarded because button handlers are synchronous; RunRecoveryActionAsync
        // catches its own errors, since AddButton's try only covers the code before the first
        // await.
        AddButton(actions, Local("Create recovery copies", "Crear copias de recuperacion"), () => _ = RunRecoveryActionAsync());
        Closing += (_, e) => { if (recoveryBusy) e.Cancel = true; };
        AddButton(actions, Local("Recovery Centre", "Centro de recuperacion"), () =>
        {
            // Does nothing while another operation holds the global lease, instead of opening the
            // recovery window alongside it.
            if (GlobalOperationManager.IsBusy)
            {
                return;
            }

            new QuarantineRecoveryWindow { Owner = this }.ShowDialog();
        });
        footer.Children.Add(actions);
        footer.Children.Add(new TextBlock { Text = Local("REVIEW ONLY - No files or registry keys will be deleted.","SOLO REVISION - No se eliminara ningun archivo ni clave."), Foreground = Colour("#70D6A4"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,5) });
        footer.Children.Add(new TextBlock { Text = "Developed by Jordan Vale", Foreground = Colour("#E5BC66") });
        Grid.SetRow(footer, 4); root.Children.Add(footer);
        Content = root;
        // Every candidate starts unticked whatever the caller set, and any later change to an item
        // refreshes the selection line.
        foreach (var item in items) {item.IsSelected=false; item.PropertyChanged += (_,_) => UpdateSelection();}
        // The first ApplyFilter call binds the grid and fills the summary and selection lines
        // before the window is shown.
        search.TextChanged += (_,_) => ApplyFilter(); typeFilter.SelectionChanged += (_,_)=>ApplyFilter(); ApplyFilter();
    }

    /// <summary>
    /// Builds one count tile: the value in large gold text above its title.
    /// </summary>
    private Border CreateStat(string title, string value)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = value, FontSize = 25, Foreground = Colour("#E5BC66") });
        panel.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White });
        return new Border { Background = Colour("#202C3E"), BorderBrush = Colour("#35445B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(13), Margin = new Thickness(0,0,8,0), Child = panel };
    }

    /// <summary>
    /// Read-only text column bound by property name. Widths are star weights, so Location (3) gets
    /// five times the width of Type (0.6).
    /// </summary>
    private void AddColumn(string title, string property, double width) => results.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(property), IsReadOnly=true, Width = new DataGridLength(width, DataGridLengthUnitType.Star) });

    private void AddButton(WrapPanel panel, string title, Action action)
    {
        var button = new Button { Content = title, Background = Colour("#293548"), Foreground = Brushes.White, BorderBrush = Colour("#35445B"), Padding = new Thickness(15,10,15,10), Margin = new Thickness(0,0,8,5) };
        // Any exception from an action is shown as a message instead of reaching the dispatcher.
        // For actions that start a task, this covers only the code before its first await.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        panel.Children.Add(button);
    }
    /// <summary>
    /// Commits the cell, then the row, so a checkbox still being edited is written to its item
    /// before the selection is read or the grid is rebound.
    /// </summary>
    private void CommitSelection()
    {
        results.CommitEdit(DataGridEditingUnit.Cell, true);
        results.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void ApplyFilter()
    {
        CommitSelection();
        // An empty query matches every item, because Contains with an empty string returns true.
        var query = search.Text.Trim();
        var type = typeFilter.SelectedIndex switch {1=>"File",2=>"Directory",3=>"Registry",_=>""};
        // The trimmed query is matched case-insensitively against either Location or Assessment,
        // together with the type filter. For example, "temp" with Folders picked keeps directories
        // whose path or assessment contains TEMP in any case.
        var filtered = items.Where(item => (type == "" || item.Type == type) && (item.Location.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Assessment.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        // A new list is bound on each change. Items keep their IsSelected state, so ticks on rows
        // that are filtered out stay in effect.
        results.ItemsSource = filtered;
        summary.Text = Local("Visible results: ","Resultados: ") + filtered.Count + " / " + items.Count + " | " + Local("Warnings: ","Advertencias: ") + warnings.Count + " | " + (complete ? Local("Scan completed within scope","Escaneo completado") : Local("Partial scan","Escaneo parcial"));
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var selected = items.Where(x => x.IsSelected).ToList();
        // Only File items add bytes; ticked folders and keys count in the total but not in the
        // size. Example: files of 1,048,576 and 2,097,152 bytes give 3145728 / 1048576 = 3.00 MiB.
        double size = selected.Where(x => x.Type == "File").Sum(x => x.Bytes);
        selection.Text = Local("Selected: ","Seleccionados: ") + selected.Count + " | " + Local("Selected file size: ","Tamano seleccionado: ") + (size / 1048576.0).ToString("F2") + " MiB";
    }

    private async System.Threading.Tasks.Task CreateRecoveryCopiesAsync()
    {
        // Re-entry guard: a second click during a run, or any other leased operation, makes this
        // return silently.
        if (recoveryBusy || GlobalOperationManager.IsBusy)
        {
            return;
        }

        CommitSelection();
        // Only ticked items of Type File are copied; ticked folders and registry keys are ignored
        // here.
        var chosen = items.Where(item => item.IsSelected && item.Type == "File").ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, Local("Select individual file candidates.", "Seleccione archivos individuales."));
            return;
        }

        // Limits are checked before confirmation: at most 20 files, and at most 1 GiB (1073741824
        // bytes) by the sizes recorded in the scan.
        if (chosen.Count > 20)
        {
            MessageBox.Show(this, Local("Select no more than 20 files per recovery operation.", "Seleccione un maximo de 20 archivos por operacion."));
            return;
        }

        // The sum is taken as double. Example: 20 files of 60 MiB total 1,258,291,200 bytes, which
        // is over the limit, so nothing is copied.
        if (chosen.Sum(item => (double)item.Bytes) > 1073741824d)
        {
            MessageBox.Show(this, Local("Selected files exceed the 1 GiB operation limit.", "Los archivos superan el limite de 1 GiB."));
            return;
        }

        string warning = Local("Create verified recovery copies of the selected files?", "Crear copias de recuperacion verificadas?") + "\n\nApplication: " + applicationName + "\nFiles: " + chosen.Count + "\n\n" + Local("Original files will remain unchanged. Recovery copies may contain private information.", "Los archivos originales no se modificaran. Las copias pueden contener informacion privada.");
        if (MessageBox.Show(this, warning, "ZENVALOR", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        using GlobalOperationManager.OperationLease? lease = GlobalOperationManager.TryAcquire("Leftover Recovery Copies");
        // Returns without a message when another operation already holds the lease. The using
        // declaration keeps the lease until the method ends, including the final summary dialog.
        if (lease is null)
        {
            return;
        }

        // Sets the flag that the Closing handler checks, and disables the window so the selection
        // cannot change mid-run.
        recoveryBusy = true;
        IsEnabled = false;
        var started = DateTime.UtcNow;
        int succeeded = 0;
        long copiedBytes = 0;
        var report = new List<string>();
        try
        {
            // One five-minute budget covers all files together, not each file separately.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
            foreach (var item in chosen)
            {
                // This second limit adds the next file's scanned size to the bytes actually copied
                // so far. Once it is exceeded, the rest of the list is skipped, not just this
                // file.
                if (copiedBytes + item.Bytes > 1073741824L)
                {
                    report.Add("[SKIPPED] Operation size limit.");
                    break;
                }

                try
                {
                    // Task.Run moves the service call off the UI thread. The await resumes on the
                    // UI thread, so the counters and IsSelected below are updated there.
                    var record = await System.Threading.Tasks.Task.Run(
                        () => LeftoverQuarantineService.CreateRecoveryCopyAsync(applicationName, item.Location, timeout.Token));
                    succeeded++;
                    copiedBytes += record.Bytes;
                    report.Add("[VERIFIED] " + record.OriginalPath);
                    report.Add("Recovery ID: " + record.Id);
                    report.Add("SHA256: " + record.SHA256);
                    // Only copied files are unticked, so failed or skipped files stay selected for
                    // another attempt.
                    item.IsSelected = false;
                }
                catch (OperationCanceledException)
                {
                    // The timeout ends the whole run; files after this one are not attempted.
                    report.Add("[STOPPED] Operation time limit.");
                    break;
                }
                catch (Exception error)
                {
                    // Any other failure skips just this file, and the loop continues with the
                    // next.
                    report.Add("[SKIPPED] " + item.Location);
                    report.Add(error.Message);
                }
            }
        }
        finally
        {
            try
            {
                // History is written even if the loop threw. The outcome reads as verified only
                // when every chosen file succeeded, so a single skip marks it partial.
                OperationHistoryService.Record(
                    applicationName,
                    "Recovery Copy",
                    "Leftover Manager",
                    succeeded == chosen.Count ? "Recovery copies verified" : "Partial or failed recovery copy",
                    started,
                    null,
                    out _);
            }
            finally
            {
                // The inner finally clears the busy state even if recording history throws. In
                // that case the exception goes to RunRecoveryActionAsync and the summary below is
                // not shown.
                recoveryBusy = false;
                IsEnabled = true;
                UpdateSelection();
            }
        }

        // The summary shows at most 60 report lines, and each verified file uses three of them.
        MessageBox.Show(this,
            "Verified recovery copies: " + succeeded + " / " + chosen.Count + "\nOriginal files removed: 0\n\n" + string.Join(Environment.NewLine, report.Take(60)),
            "ZENVALOR");
    }

    private bool recoveryBusy;

    /// <summary>
    /// Catches failures from the whole copy flow so they appear as a message instead of being lost
    /// in the discarded task.
    /// </summary>
    private async System.Threading.Tasks.Task RunRecoveryActionAsync()
    {
        try
        {
            await CreateRecoveryCopiesAsync();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message);
        }
    }

    private void Export(bool selectedOnly)
    {
        CommitSelection();
        // A selected export reads the full list, so ticked rows hidden by the filter are included;
        // Export(false) writes all items, not only the visible ones.
        var exported = selectedOnly ? items.Where(x => x.IsSelected).ToList() : items.ToList();
        if (selectedOnly && exported.Count == 0) { MessageBox.Show(this, Local("Select at least one result.","Seleccione al menos un resultado.")); return; }
        // The confirmation defaults to No.
        if (MessageBox.Show(this, Local("Reports may contain private filesystem and registry information. Export?","Los informes pueden contener informacion privada. Exportar?"), "ZENVALOR", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "ZENVALOR-Leftover-Report.txt", Filter = "Text report (*.txt)|*.txt" };
        if (dialog.ShowDialog(this) != true) return;
        // The header records the local time and fixed read-only and ownership notices.
        var lines = new List<string> { "ZENVALOR SOFTWARE INSTALLER PRO", "Advanced Leftover Investigation", "Developed by Jordan Vale", "", "Application: " + applicationName, "Date: " + DateTime.Now, "Results: " + exported.Count, "Complete within scan scope: " + complete, "Mode: READ ONLY", "Ownership: NOT VERIFIED", "" };
        foreach (var item in exported) { lines.Add("Type: " + item.Type); lines.Add("Location: " + item.Location); lines.Add("Size: " + item.SizeDisplay); lines.Add("Assessment: " + item.Assessment); lines.Add("--------------------------------"); }
        // All scan warnings are appended after the items, with no limit.
        lines.Add(""); lines.Add("SCAN WARNINGS"); lines.AddRange(warnings);
        // Overwrites the chosen file. Write errors reach AddButton's handler and appear as a
        // message.
        File.WriteAllLines(dialog.FileName, lines);
        MessageBox.Show(this, Local("Report exported.","Informe exportado."));
    }

    /// <summary>
    /// Same rule as Local, Spanish only for "es", but static.
    /// </summary>
    internal static string Translate(string en, string es) =>
        ValsaNex.Services.LanguageService.CurrentLanguage == "es" ? es : en;

    /// <summary>
    /// Click handler for the inspect button added on load. It starts the inspection and drops the
    /// task, which handles its own errors.
    /// </summary>
    private void InspectSelectedFiles(object sender, RoutedEventArgs e)
    {
        _ = RunInspectionAsync();
    }

    private async System.Threading.Tasks.Task RunInspectionAsync()
    {
        if (safetyInspectionBusy || ValsaNex.Services.GlobalOperationManager.IsBusy)
        {
            return;
        }

        var selected = new List<string>();
        // Collects every ticked item's Location regardless of Type, including rows hidden by the
        // filter.
        foreach (var item in items)
        {
            if (item.IsSelected)
            {
                selected.Add(item.Location);
            }
        }

        if (selected.Count == 0)
        {
            MessageBox.Show(this, Translate("Select candidate files first.", "Seleccione archivos primero."));
            return;
        }

        // Same cap of 20 as recovery copies, applied before asking for a folder.
        if (selected.Count > 20)
        {
            MessageBox.Show(this, Translate("Select a maximum of 20 files.", "Seleccione un maximo de 20 archivos."));
            return;
        }

        // The folder is requested before the lease is taken, so cancelling the dialog leaves no
        // lease held.
        var folderDialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Translate("Select the former application installation directory", "Seleccione la antigua carpeta de instalacion")
        };

        if (folderDialog.ShowDialog(this) != true)
        {
            return;
        }

        string installationDirectory = folderDialog.FolderName;
        // The lease stays held until the method returns, including while the report window is
        // open.
        using var lease = ValsaNex.Services.GlobalOperationManager.TryAcquire("Leftover Safety Inspection");
        if (lease is null)
        {
            return;
        }

        safetyInspectionBusy = true;
        IsEnabled = false;
        try
        {
            // Three minutes cover all files together. The token is checked before each file and
            // passed into both service calls.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
            string result = await System.Threading.Tasks.Task.Run(async () =>
            {
                var lines = new List<string>();
                int accepted = 0;
                int blocked = 0;
                foreach (string path in selected)
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    try
                    {
                        // Captures the file's identity relative to the chosen folder, then
                        // verifies it. Only a match marks the file reviewable; a mismatch reports
                        // the service's own assessment text.
                        var identity = await ValsaNex.Services.FileIdentityProtectionService.CaptureAsync(
                            path, installationDirectory, timeout.Token);
                        var verification = await ValsaNex.Services.FileIdentityProtectionService.VerifyAsync(
                            identity, timeout.Token);
                        if (verification.Matches)
                        {
                            accepted++;
                            lines.Add("[REVIEWABLE] " + path);
                            lines.Add("SHA256: " + identity.SHA256);
                            lines.Add("File ID: " + identity.FileId.ToString());
                            lines.Add("Bytes: " + identity.Bytes.ToString());
                        }
                        else
                        {
                            blocked++;
                            lines.Add("[BLOCKED] " + path);
                            lines.Add(verification.Assessment);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the whole inspection stops. The outer catch
                        // reports it, and no partial report is shown.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error blocks only this file and adds to the blocked count.
                        blocked++;
                        lines.Add("[BLOCKED] " + path);
                        lines.Add(ex.Message);
                    }
                    lines.Add("");
                }
                // The counts line is inserted at the top once the loop has finished. Example: 3
                // files with 2 matches gives "Reviewable: 2 | Blocked: 1".
                lines.Insert(0, $"Reviewable: {accepted} | Blocked: {blocked}");
                lines.Add("Application ownership: NOT VERIFIED");
                lines.Add("File deletion: NOT AUTHORIZED");
                lines.Add("Files deleted: NONE");
                return string.Join(Environment.NewLine, lines);
            });
            // The window is re-enabled before the modal report opens over it.
            IsEnabled = true;
            var window = new Window
            {
                Title = Translate("ZENVALOR - Cleaning Safety Report", "ZENVALOR - Informe de seguridad"),
                Width = 850, Height = 600, MinWidth = 500, MinHeight = 350,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.Black
            };
            window.Content = new TextBox
            {
                Text = result, IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(15), FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Background = Brushes.Black, Foreground = Brushes.White
            };
            // ShowDialog blocks here until the report is closed, so the busy flag and the lease
            // remain in place until then.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Handles cancellation and any failure outside the per-file handling, such as one from
            // Task.Run.
            IsEnabled = true;
            MessageBox.Show(this, ex.Message, Translate("Safety inspection incomplete", "Inspeccion incompleta"));
        }
        finally
        {
            // Runs after success, failure or cancellation, so closing and the controls are
            // unlocked in every case.
            safetyInspectionBusy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Guard flags so each Loaded wrapper adds its button once, even if Loaded fires again.
    /// </summary>
    private bool safetyControlsAdded;
    private bool safetyInspectionBusy;

    private bool registryNavigationAdded;

    private void AddRegistryNavigation(object sender, RoutedEventArgs e)
    {
        if (registryNavigationAdded)
        {
            return;
        }

        // Skips if Content is not a UIElement. The flag is left unset, so a later Loaded can try
        // again.
        if (Content is not UIElement originalContent)
        {
            return;
        }
        registryNavigationAdded = true;

        // Content is cleared before the old root is added to the new panel, because an element can
        // have only one logical parent.
        Content = null;
        var panel = new DockPanel { LastChildFill = true };
        var navigation = new Button
        {
            Content = Translate("Registry Backup Centre", "Centro de copias del registro"),
            Margin = new Thickness(12, 4, 12, 4),
            Padding = new Thickness(15, 10, 15, 10),
            Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(41, 53, 72)),
            Foreground = Brushes.White
        };
        navigation.Click += (_, _) =>
        {
            // Like Recovery Centre, this does nothing while another guarded operation holds the
            // lease.
            if (ValsaNex.Services.GlobalOperationManager.IsBusy)
            {
                return;
            }

            var window = new RegistryBackupWindow { Owner = this };
            window.ShowDialog();
        };
        DockPanel.SetDock(navigation, Dock.Top);
        panel.Children.Add(navigation);
        // With LastChildFill, the original layout, added last, fills the space below the docked
        // button.
        panel.Children.Add(originalContent);
        Content = panel;
    }

    private void AddLeftoverSafetyControls(object sender, RoutedEventArgs e)
    {
        if (safetyControlsAdded)
        {
            return;
        }

        if (Content is not UIElement originalContent)
        {
            return;
        }

        safetyControlsAdded = true;

        // Detaches the current content, which at this point is the panel built by
        // AddRegistryNavigation, before it is re-parented below the new button.
        Content = null;

        var panel = new DockPanel { LastChildFill = true };

        var safetyButton = new Button
        {
            Content = Translate("Inspect Selected Files", "Inspeccionar archivos seleccionados"),
            Margin = new Thickness(12),
            Padding = new Thickness(15, 10, 15, 10),
            Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(229, 188, 102)),
            Foreground = Brushes.Black
        };

        DockPanel.SetDock(safetyButton, Dock.Top);
        panel.Children.Add(safetyButton);
        panel.Children.Add(originalContent);
        Content = panel;

        // The handler is attached once, guarded by safetyControlsAdded, so a repeated Loaded
        // cannot start two inspections per click.
        safetyButton.Click += InspectSelectedFiles;
    }
}
