/*
 * Shows a window that loads operation history records from the repository, filters them by a
 * free-text search, and writes the filtered rows to a CSV or plain-text report. The constructor
 * builds the whole layout in code and ends by loading data. Every reload and every keystroke in
 * the search box goes through ApplyFilter, which replaces the visible list, rebinds the grid and
 * recomputes the counts. Export reads only that visible list, so the report always matches what
 * the grid shows.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views;

public class OperationHistoryWindow : Window
{
    /// <summary>
    /// Any language code other than "es" falls back to the English text.
    /// </summary>
    private string Local(string en, string es) => LanguageService.CurrentLanguage == "es" ? es : en;
    private static Brush ColorBrush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    private readonly DataGrid historyGrid = new();
    private readonly TextBox searchBox = new();
    private readonly TextBlock summary = new();
    private readonly TextBlock status = new();
    /// <summary>
    /// All records from the last successful load; the summary counts always use this full list
    /// rather than the filtered one.
    /// </summary>
    private List<OperationHistoryEntry> entries = new();
    /// <summary>
    /// The filtered subset bound to the grid and read by export; it is replaced with a new list
    /// rather than edited, so assigning ItemsSource again is what refreshes the grid.
    /// </summary>
    private List<OperationHistoryEntry> visible = new();
    public OperationHistoryWindow()
    {
        Title = Local("ZENVALOR - Deployment History", "ZENVALOR - Historial de despliegue");
        Width = 1250;
        Height = 760;
        MinWidth = 750;
        MinHeight = 500;
        Background = ColorBrush("#111722");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(24) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = "ZENVALOR", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = ColorBrush("#E5BC66") });
        top.Children.Add(new TextBlock { Text = "SOFTWARE INSTALLER PRO", Foreground = ColorBrush("#AAB5C5") });
        top.Children.Add(new TextBlock { Text = Local("Developed by Morgan Vale", "Desarrollado por Morgan Vale"), Foreground = ColorBrush("#E5BC66") });
        top.Children.Add(new TextBlock { Text = Local("Deployment History Centre", "Centro de historial"), FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 12) });
        summary.Foreground = ColorBrush("#E5BC66");
        summary.FontSize = 15;
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Margin = new Thickness(0, 0, 0, 15);
        top.Children.Add(summary);
        top.Children.Add(new TextBlock { Text = Local("Search operation history", "Buscar en el historial"), Foreground = ColorBrush("#AAB5C5") });
        searchBox.Background = ColorBrush("#202C3E");
        searchBox.Foreground = Brushes.White;
        searchBox.CaretBrush = Brushes.White;
        searchBox.BorderBrush = ColorBrush("#35445B");
        searchBox.Padding = new Thickness(10);
        searchBox.Margin = new Thickness(0, 6, 0, 12);
        // Refilters on every keystroke; ApplyFilter trims the query first, so leading or trailing
        // spaces do not change the match.
        searchBox.TextChanged += (_, _) => ApplyFilter();
        top.Children.Add(searchBox);
        var actions = new WrapPanel();
        AddButton(actions, Local("Refresh history", "Actualizar historial"), (_, _) => RefreshHistory());
        AddButton(actions, Local("Export TXT", "Exportar TXT"), (_, _) => Export(false));
        AddButton(actions, Local("Export CSV", "Exportar CSV"), (_, _) => Export(true));
        AddButton(actions, Local("Close", "Cerrar"), (_, _) => Close());
        top.Children.Add(actions);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        status.Foreground = ColorBrush("#E5BC66");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        historyGrid.AutoGenerateColumns = false;
        historyGrid.IsReadOnly = true;
        historyGrid.CanUserAddRows = false;
        historyGrid.CanUserDeleteRows = false;
        historyGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        historyGrid.Background = ColorBrush("#111722");
        historyGrid.Foreground = Brushes.White;
        historyGrid.RowBackground = ColorBrush("#202C3E");
        historyGrid.AlternatingRowBackground = ColorBrush("#182231");
        historyGrid.BorderBrush = ColorBrush("#35445B");
        historyGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        historyGrid.RowHeight = 35;
        AddColumn(Local("Date", "Fecha"), "LocalDate", 155);
        AddColumn(Local("Operation", "Operacion"), "Name", 200);
        AddColumn(Local("Type", "Tipo"), "OperationType", 115);
        AddColumn(Local("Source", "Origen"), "Source", 100);
        AddColumn(Local("Status", "Estado"), "Status", 145);
        AddColumn(Local("Seconds", "Segundos"), "DurationSeconds", 85);
        AddColumn(Local("Exit code", "Codigo"), "ExitCodeDisplay", 110);
        // The grid is added last because a DockPanel stretches its last child by default, giving
        // it all the space between the header and the status line.
        root.Children.Add(historyGrid);
        Content = root;
        // Loading runs only after the grid, summary and status exist, since RefreshHistory and
        // ApplyFilter write to all three.
        RefreshHistory();
    }

    /// <summary>
    /// The property is bound by name as a string, so it must match a member of the entry type
    /// exactly.
    /// </summary>
    private void AddColumn(string title, string property, double width)
        => historyGrid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(property), Width = new DataGridLength(width) });

    private void AddButton(WrapPanel panel, string label, RoutedEventHandler handler)
    {
        var button = new Button
        {
            Content = label,
            Background = ColorBrush("#293548"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 8, 10),
            BorderThickness = new Thickness(0)
        };
        button.Click += handler;
        panel.Children.Add(button);
    }

    private void RefreshHistory()
    {
        try
        {
            var warnings = new List<string>();
            // Load reports non-fatal problems through the warnings list; if it throws instead, the
            // previous entries are kept and only the error message is shown.
            entries = OperationHistoryRepository.Load(warnings);
            ApplyFilter();
            status.Text = warnings.Count == 0 ? Local("History loaded.", "Historial cargado.") : string.Join(Environment.NewLine, warnings);
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void ApplyFilter()
    {
        // An empty or whitespace query matches every entry; otherwise an entry is kept when its
        // name, source, status or type contains the query ignoring case, with null fields treated
        // as empty.
        var query = searchBox.Text.Trim();
        visible = entries.Where(e =>
            string.IsNullOrWhiteSpace(query) ||
            (e.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (e.Source ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (e.Status ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (e.OperationType ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        historyGrid.ItemsSource = visible;
        // Success counts both "Successful" and "Completed", compared case-sensitively; Other is
        // the remainder, so 10 entries with 6 Successful, 1 Completed and 2 Failed give 10 - 7 - 2
        // = 1.
        var successful = entries.Count(e => e.Status == "Successful" || e.Status == "Completed");
        var failed = entries.Count(e => e.Status == "Failed");
        var other = entries.Count - successful - failed;
        summary.Text = Local(
            $"Total: {entries.Count} | Successful: {successful} | Failed: {failed} | Other: {other} | Visible: {visible.Count}",
            $"Total: {entries.Count} | Correctos: {successful} | Fallidos: {failed} | Otros: {other} | Visibles: {visible.Count}");
    }

    private static string CsvField(string? value)
    {
        value ??= "";
        // Prefixes an apostrophe when the field starts with =, +, -, @, a tab or a line break, or
        // starts with =, +, - or @ after leading whitespace, so spreadsheet programs show it as
        // text instead of evaluating it; =SUM(A1) becomes "'=SUM(A1)".
        if (value.Length > 0 && ("=+-@\t\r\n".Contains(value[0]) || "=+-@".Contains(value.TrimStart().FirstOrDefault())))
            value = "'" + value;
        // Every field is quoted with inner quotes doubled, so a"b becomes "a""b" and commas or
        // line breaks stay inside one field.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private void Export(bool csv)
    {
        // Only the filtered rows are exported, so a search that hides everything leaves nothing to
        // write.
        if (visible.Count == 0)
        {
            status.Text = Local("No visible records to export.", "No hay registros para exportar.");
            return;
        }
        // The confirmation defaults to No, so pressing Enter cancels the export.
        if (MessageBox.Show(this, Local("Export the visible history records? Review reports before sharing.", "Exportar los registros visibles? Revisa el informe antes de compartirlo."),
            "ZENVALOR", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var dialog = new SaveFileDialog
        {
            Filter = csv ? "CSV report (*.csv)|*.csv" : "Text report (*.txt)|*.txt",
            FileName = "ZENVALOR-History-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + (csv ? ".csv" : ".txt"),
            AddExtension = true,
            DefaultExt = csv ? ".csv" : ".txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var report = new StringBuilder();
            // The CSV header is always English, and its column order must match the field array
            // built for each row below.
            if (csv) report.AppendLine("Date,Name,Type,Source,Status,DurationSeconds,ExitCode");
            else
            {
                report.AppendLine("ZENVALOR SOFTWARE INSTALLER PRO");
                report.AppendLine("DEPLOYMENT HISTORY REPORT");
                report.AppendLine("Developed by Morgan Vale");
                report.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                report.AppendLine("================================");
            }
            foreach (var entry in visible)
            {
                if (csv)
                    report.AppendLine(string.Join(",", new[] { entry.LocalDate, entry.Name, entry.OperationType, entry.Source, entry.Status, entry.DurationSeconds.ToString(), entry.ExitCodeDisplay }.Select(CsvField)));
                else
                {
                    report.AppendLine(entry.LocalDate);
                    report.AppendLine(entry.Name);
                    report.AppendLine("Type: " + entry.OperationType);
                    report.AppendLine("Source: " + entry.Source);
                    report.AppendLine("Status: " + entry.Status);
                    report.AppendLine("Duration: " + entry.DurationSeconds + "s");
                    report.AppendLine("Exit code: " + entry.ExitCodeDisplay);
                    report.AppendLine("--------------------------------");
                }
            }
            // UTF8Encoding(true) writes a byte order mark, which helps spreadsheet programs detect
            // UTF-8; a write failure is shown in the status line instead of being thrown.
            File.WriteAllText(dialog.FileName, report.ToString(), new UTF8Encoding(true));
            status.Text = Local("Report exported successfully.", "Informe exportado correctamente.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
