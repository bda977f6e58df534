/*
 * The shared body of the quick fix and storage centres, built in code: a column of action buttons
 * beside a read-only console. An action runs a WindowsRepairService maintenance command, runs a
 * TechnicianDiagnosticsService diagnostic or opens a Windows utility. Commands take the global
 * operation lease; maintenance commands need administrator rights, and those that change the
 * system ask first with No as the default. The window refuses to close while a command runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Services;

namespace ValsaNex.Views;

public abstract class ToolActionsWindow : Window
{
    /// <summary>
    /// Kind picks the route in RunAsync. Repair goes through WindowsRepairService and needs
    /// administrator rights, Diagnostic goes through TechnicianDiagnosticsService, and Tool opens a
    /// utility without the lease or the busy state.
    /// </summary>
    protected enum ActionKind { Repair, Diagnostic, Tool }

    /// <summary>
    /// Operation is the key handed to the service. Confirm adds a Yes/No prompt whose default is
    /// No.
    /// </summary>
    protected sealed record ToolAction(string Name, ActionKind Kind, string Operation, bool Confirm = false);

    private readonly TextBox output = new();
    private readonly TextBlock status = new();
    private readonly StackPanel actions = new();
    /// <summary>
    /// This is set for the length of one command. It stops a second command starting and cancels
    /// closing.
    /// </summary>
    private bool busy;

    private static Brush BrushFrom(string color) =>
        (Brush)new BrushConverter().ConvertFromString(color)!;

    protected static string Local(string en, string es) =>
        LanguageService.CurrentLanguage == "es" ? es : en;

    protected ToolActionsWindow(string title, string description, IEnumerable<ToolAction> tools)
    {
        // The full title is also the operation name RunAsync gives the global lease, for example
        // "ZENVALOR - Data Recovery".
        Title = "ZENVALOR - " + title;
        Width = 1000;
        Height = 680;
        MinWidth = 720;
        MinHeight = 500;
        Background = BrushFrom("#111722");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(24) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "ZENVALOR", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = BrushFrom("#E5BC66") });
        header.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
        header.Children.Add(new TextBlock { Text = description, Foreground = BrushFrom("#AAB5C5"), TextWrapping = TextWrapping.Wrap });
        status.Text = Local("Select an action.", "Seleccione una accion.");
        status.Foreground = BrushFrom("#70D6A4");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 10, 0, 12);
        header.Children.Add(status);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Buttons appear in the order of tools, and each click handler captures its own tool.
        foreach (var tool in tools)
        {
            // Tool buttons get a lighter background than repair and diagnostic commands.
            var button = new Button
            {
                Content = tool.Name,
                Background = BrushFrom(tool.Kind == ActionKind.Tool ? "#293548" : "#202C3E"),
                Foreground = Brushes.White,
                BorderBrush = BrushFrom("#35445B"),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Click += async (_, _) => await RunAsync(tool);
            actions.Children.Add(button);
        }
        var scroll = new ScrollViewer { Content = actions, Width = 260, Margin = new Thickness(0, 0, 12, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Left);
        root.Children.Add(scroll);

        output.Background = BrushFrom("#0D121C");
        output.Foreground = BrushFrom("#C6D2E3");
        output.BorderBrush = BrushFrom("#35445B");
        output.FontFamily = new FontFamily("Consolas");
        output.FontSize = 12;
        output.Padding = new Thickness(12);
        output.IsReadOnly = true;
        output.AcceptsReturn = true;
        output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        output.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // The console is added last, so the DockPanel gives it all the space left after the header
        // and the button column.
        root.Children.Add(output);

        Content = root;
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }

    private void Log(string message)
    {
        // NUL characters are removed from each message before it reaches the TextBox.
        output.AppendText($"[{DateTime.Now:HH:mm:ss}] {message.Replace("\0", "")}{Environment.NewLine}");
        output.ScrollToEnd();
    }

    private async Task RunAsync(ToolAction tool)
    {
        // A click that arrives while a command runs is ignored.
        if (busy) return;
        if (tool.Kind == ActionKind.Tool)
        {
            // A utility needs only that nothing else holds the lease. It opens synchronously, and
            // a failure shows in the status line rather than the console.
            if (GlobalOperationManager.IsBusy) { status.Text = Local("Another operation is running.", "Hay otra operacion en curso."); return; }
            try { TechnicianDiagnosticsService.OpenWindowsTool(tool.Operation); status.Text = Local("Opened: ", "Abierto: ") + tool.Name; }
            catch (Exception ex) { status.Text = ex.Message; }
            return;
        }
        // The administrator check comes before the lease, so a refused repair never holds it.
        if (tool.Kind == ActionKind.Repair && !WindowsRepairService.IsAdministrator())
        {
            MessageBox.Show(this, Local("Administrator privileges are required.", "Se requieren privilegios de administrador."), "ZENVALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The lease is taken before the confirmation prompt, so nothing else can start while the
        // prompt is open. Declining returns, and the using releases the lease.
        using var lease = GlobalOperationManager.TryAcquire(Title);
        if (lease == null) { status.Text = Local("Another operation is running.", "Hay otra operacion en curso."); return; }
        if (tool.Confirm && MessageBox.Show(this,
                Local("Run " + tool.Name + "?\n\nThis operation may modify Windows or filesystem components. Ensure important data is backed up.",
                      "Ejecutar " + tool.Name + "?\n\nEsta operacion puede modificar componentes de Windows o del sistema de archivos. Realiza una copia de seguridad."),
                "ZENVALOR - Authorization", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        busy = true;
        // Only the button column is disabled, so the console stays scrollable while output
        // arrives.
        actions.IsEnabled = false;
        status.Foreground = BrushFrom("#E5BC66");
        status.Text = Local("Running: ", "Ejecutando: ") + tool.Name;
        Log(tool.Name);
        try
        {
            if (tool.Kind == ActionKind.Repair)
            {
                // Progress<string> is created on the UI thread, so each output line is posted back
                // to Log. An exit code of 0 gives a green status and any other code amber; neither
                // is treated as an exception.
                int exitCode = await WindowsRepairService.RunAsync(tool.Operation, new Progress<string>(Log), null);
                status.Foreground = BrushFrom(exitCode == 0 ? "#70D6A4" : "#E5BC66");
                status.Text = Local($"Finished. Exit code: {exitCode}.", $"Finalizado. Codigo: {exitCode}.");
            }
            else
            {
                // A diagnostic runs on a thread pool thread and returns its whole report as one
                // string, which is logged once at the end.
                Log(await Task.Run(() => TechnicianDiagnosticsService.RunAsync(tool.Operation)));
                status.Foreground = BrushFrom("#70D6A4");
                status.Text = Local("Finished.", "Finalizado.");
            }
        }
        catch (Exception ex)
        {
            // An exception from either service is logged and shown in red. The finally re-enables
            // the buttons, and the lease is released when the method returns.
            Log("[ERROR] " + ex.Message);
            status.Foreground = BrushFrom("#EF8585");
            status.Text = Local("Operation failed.", "Error de operacion.");
        }
        finally
        {
            busy = false;
            actions.IsEnabled = true;
        }
    }
}
