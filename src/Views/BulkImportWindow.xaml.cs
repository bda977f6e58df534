/*
 * Drives a window that scans a folder for installers through BulkImportService, lists the results
 * for the user to tick, and then verifies and adds the ticked ones to CustomSoftwareRepository.
 * The shared busy flag, set through SetBusy, blocks browsing, rescanning, selection changes,
 * importing and closing while a scan or import runs, and only a scan gets a cancellation source.
 * The candidates list feeds both the grid and the selection counter, so each change to it or to an
 * item's IsSelected is followed by RefreshGrid or UpdateSelection. All visible text goes through
 * Local, which picks English or Spanish per string.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views;

public partial class BulkImportWindow : Window
{
    /// <summary>
    /// Exists only while a scan runs; it is null at other times, so Cancel_Click does nothing then.
    /// </summary>
    private System.Threading.CancellationTokenSource? scanCancellation;
    /// <summary>
    /// Gates every handler and the Closing check, and sets whether the import button can be
    /// enabled.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Chaining to the parameterless constructor runs InitializeComponent first, so FolderBox
    /// exists before its text is set.
    /// </summary>
    public BulkImportWindow(string initialFolder) : this()
    {
        FolderBox.Text = initialFolder;
    }

    private List<CustomSoftwarePackage> candidates = [];

    public BulkImportWindow()
    {
        InitializeComponent();
        ApplyLanguage();
        UpdateSelection();
        // Refuses to close the window mid-scan or mid-import and explains why instead.
        Closing += (_, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, Local("Wait for the current operation to finish.", "Espera a que termine la operación actual.")); } };
    }

    /// <summary>
    /// Any language value other than "es" falls back to the English text.
    /// </summary>
    private string Local(string en, string es) => LanguageService.CurrentLanguage == "es" ? es : en;

    private void ApplyLanguage()
    {
        PageTitle.Text = Local("Bulk Import Manager", "Gestor de importación masiva");
        Subtitle.Text = Local("Discover and review installers without executing them.", "Detecta y revisa instaladores sin ejecutarlos.");
        FolderLabel.Text = Local("Source folder", "Carpeta de origen");
        BrowseButton.Content = Local("Browse", "Examinar");
        RecursiveBox.Content = Local("Include subfolders", "Incluir subcarpetas");
        CategoryLabel.Text = Local("Default category", "Categoría predeterminada");
        ScanButton.Content = Local("Scan software collection", "Analizar colección de software");
        LogLabel.Text = Local("Activity log", "Registro de actividad");
        NameColumn.Header = Local("Software", "Software");
        VersionColumn.Header = Local("Version", "Versión");
        PublisherColumn.Header = Local("Publisher", "Editor");
        TypeColumn.Header = Local("Type", "Tipo");
        PathColumn.Header = Local("Installer location", "Ubicación del instalador");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;

        var folder = new OpenFolderDialog
        {
            Title = Local("Select installer folder", "Seleccionar carpeta de instaladores"),
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and only an explicit true (a confirmed choice)
        // replaces the folder text.
        if (folder.ShowDialog(this) == true)
            FolderBox.Text = folder.FolderName;
    }

    private void SetBusy(bool value, bool allowCancellation = false)
    {
        busy = value;
        BrowseButton.IsEnabled = !value;
        FolderBox.IsEnabled = !value;
        RecursiveBox.IsEnabled = !value;
        CategoryBox.IsEnabled = !value;
        ScanButton.IsEnabled = !value;
        SelectAllButton.IsEnabled = !value;
        ClearButton.IsEnabled = !value;
        PackageGrid.IsEnabled = !value;
        // Cancel is enabled only for busy work that asked for it, which is the scan; import passes
        // no flag, so it cannot be cancelled.
        CancelButton.IsEnabled = value && allowCancellation;
        ScanProgress.IsIndeterminate = value;
        // Re-evaluated here because the import button's enabled state depends on busy.
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        int selected = candidates.Count(p => p.IsSelected);
        SelectionStatus.Text = Local($"{selected} of {candidates.Count} selected", $"{selected} de {candidates.Count} seleccionados");
        ImportButton.Content = Local($"IMPORT SELECTED ({selected})", $"IMPORTAR SELECCIONADOS ({selected})");
        // For example, 0 of 12 ticked, or any busy state, leaves the import button disabled.
        ImportButton.IsEnabled = !busy && selected > 0;
    }

    private void RefreshGrid()
    {
        // The same List instance does not notify the grid of added or removed items, so clearing
        // ItemsSource first makes the reassignment rebuild the rows.
        PackageGrid.ItemsSource = null;
        PackageGrid.ItemsSource = candidates;
        UpdateSelection();
    }

    private void Log(string message)
    {
        // Timestamps use 24-hour time, and each entry ends with a newline so the next one starts
        // on its own line.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        string root = FolderBox.Text.Trim();
        // Rejects relative inputs such as "Installers" or drive-relative ones such as
        // "C:Installers", which would otherwise resolve against the working directory.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            MessageBox.Show(this, Local("Select a valid absolute folder path.", "Selecciona una ruta de carpeta absoluta válida."));
            return;
        }

        // Falls back to "Utilities" when nothing is selected or the item has no tag.
        string category = (CategoryBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Utilities";
        candidates.Clear();
        RefreshGrid();
        LogBox.Clear();
        scanCancellation = new System.Threading.CancellationTokenSource();
        SetBusy(true, true);
        ScanStatus.Text = Local("Scanning folder...", "Analizando carpeta...");

        void ReportProgress(string message)
        {
            ScanStatus.Text = message;
            Log(message);
        }

        try
        {
            var progress = new Progress<string>(ReportProgress);
            var result = await BulkImportService.ScanAsync(root, RecursiveBox.IsChecked == true, category, progress, scanCancellation.Token);
            // Yields at Background priority so progress messages already queued on the dispatcher
            // run first and cannot overwrite the final summary afterwards.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            candidates = result.Packages;
            // Every scanned package starts unticked, so the user must choose what to import.
            foreach (var item in candidates) item.IsSelected = false;
            RefreshGrid();
            foreach (string error in result.Errors) Log("[WARNING] " + error);

            string summary = $"Files: {result.FilesScanned} | " +
                             $"Installers: {result.InstallersFound} | " +
                             $"New: {result.NewPackages} | " +
                             $"Duplicates: {result.DuplicatesFound} | " +
                             $"Warnings: {result.Errors.Count}";
            string spanish = $"Archivos: {result.FilesScanned} | " +
                             $"Instaladores: {result.InstallersFound} | " +
                             $"Nuevos: {result.NewPackages} | " +
                             $"Duplicados: {result.DuplicatesFound} | " +
                             $"Avisos: {result.Errors.Count}";
            // Cancellation outranks warnings: a cancelled scan with errors still reports as
            // cancelled.
            string prefix = result.Cancelled
                ? Local("Scan cancelled. Partial results. ", "Análisis cancelado. Resultados parciales. ")
                : result.Errors.Count > 0
                    ? Local("Scan finished with warnings. ", "Análisis finalizado con avisos. ")
                    : Local("Scan completed. ", "Análisis completado. ");
            ScanStatus.Text = prefix + Local(summary, spanish);
            Log(ScanStatus.Text);
        }
        catch (OperationCanceledException)
        {
            ScanStatus.Text = Local("Scan cancelled.", "Análisis cancelado.");
            Log(ScanStatus.Text);
        }
        catch (Exception ex)
        {
            ScanStatus.Text = Local("Scan failed. See log.", "Error de análisis. Consulta el registro.");
            Log(ex.Message);
        }
        finally
        {
            // Disposed and nulled so a late Cancel click cannot reach a spent token source.
            scanCancellation?.Dispose();
            scanCancellation = null;
            SetBusy(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        scanCancellation?.Cancel();
        CancelButton.IsEnabled = false;
        ScanStatus.Text = Local("Cancellation requested...", "Cancelación solicitada...");
    }

    /// <summary>
    /// UpdateSourceTrigger=PropertyChanged on the checkbox binding pushes the toggle to IsSelected
    /// right away, so the count read here includes this click.
    /// </summary>
    private void Selection_Click(object sender, RoutedEventArgs e) => UpdateSelection();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        foreach (var item in candidates) item.IsSelected = true;
        RefreshGrid();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        foreach (var item in candidates) item.IsSelected = false;
        RefreshGrid();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Snapshot of the ticked items; the loop removes packages from candidates, which would
        // break enumeration over candidates itself.
        var selected = candidates.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) return;

        var confirm = MessageBox.Show(this,
            Local($"Import {selected.Count} reviewed packages?\n\n" +
                  "Only trusted installers should be imported. Files will not be executed.",
                  $"¿Importar {selected.Count} paquetes revisados?\n\n" +
                  "Importa únicamente instaladores de confianza. No se ejecutarán los archivos."),
            "ZENVALOR SOFTWARE INSTALLER PRO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        SetBusy(true);
        int imported = 0, skipped = 0, failed = 0, processed = 0;
        try
        {
            foreach (var package in selected)
            {
                processed++;
                ScanStatus.Text = Local($"Importing {processed}/{selected.Count}: {package.Name}",
                                        $"Importando {processed}/{selected.Count}: {package.Name}");
                try
                {
                    // A mismatch counts as failed and leaves the package in the grid, still
                    // ticked.
                    bool hashOk = await InstallerVerificationService.VerifySHA256Async(package.InstallerPath, package.SHA256);
                    if (!hashOk)
                    {
                        failed++;
                        Log("[HASH MISMATCH] " + package.Name);
                        continue;
                    }

                    bool added = await Task.Run(() =>
                    {
                        // Reloads the catalogue for every package so entries added earlier in this
                        // loop are seen; for example, two selected files with the same SHA-256 in
                        // different folders import once and the second counts as skipped.
                        var current = CustomSoftwareRepository.Load();
                        if (current.Any(p =>
                                string.Equals(p.InstallerPath, package.InstallerPath,
                                              StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(p.SHA256, package.SHA256,
                                              StringComparison.OrdinalIgnoreCase)))
                        {
                            return false;
                        }

                        package.IsSelected = false;
                        CustomSoftwareRepository.Add(package);
                        return true;
                    });

                    if (added)
                    {
                        imported++;
                        candidates.Remove(package);
                        Log("[IMPORTED] " + package.Name);
                    }
                    else
                    {
                        // Duplicates are also dropped from the grid, since importing them again
                        // would be skipped the same way.
                        skipped++;
                        candidates.Remove(package);
                        Log("[DUPLICATE] " + package.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception counts as failed and keeps the package in the grid, re-ticked
                    // so it can be retried.
                    failed++;
                    package.IsSelected = true;
                    Log("[ERROR] " + package.Name + ": " + ex.Message);
                }
            }
        }
        finally
        {
            // Runs even if the loop throws, so the grid reflects removals so far and the controls
            // are re-enabled.
            RefreshGrid();
            SetBusy(false);
            ScanStatus.Text = Local($"Imported: {imported} | " +
                                    $"Skipped: {skipped} | " +
                                    $"Failed: {failed}",
                                    $"Importados: {imported} | " +
                                    $"Omitidos: {skipped} | " +
                                    $"Errores: {failed}");
            Log("--------------------------------");
            Log(ScanStatus.Text);
            Log("ZENVALOR - Developed by Alex Morgan");
        }
    }
}
