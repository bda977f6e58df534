/*
 * Builds a WPF window entirely in code: the user picks a network diagnostic and confirms the
 * target, and the diagnostic then runs through NetworkDiagnosticsService on a background task
 * while a timestamped console shows the output. Every tool button leads into RunAsync, which
 * validates input, takes a global operation lease, and locks the controls through the shared busy
 * flag and the active cancellation source until the run ends and is written to history. The
 * export, clear and copy buttons and the closing handler check busy, so they do nothing while a
 * diagnostic runs. Every visible string is chosen between English and Spanish by the current
 * language when it is built.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ValsaNex.Services;

namespace ValsaNex.Views;

public sealed class NetworkDiagnosticsWindow : Window
{
    private readonly TextBox target = new();
    private readonly TextBox port = new();
    private readonly TextBox output = new();
    private readonly TextBlock status = new();
    private readonly WrapPanel tools = new();
    private readonly WrapPanel controls = new();
    private readonly Button cancel = new();
    private readonly ProgressBar progress = new();
    /// <summary>
    /// Holds the token source of the run in progress so the Cancel button can reach it; RunAsync
    /// sets it and clears it to null in its finally, so a later Cancel click finds nothing to
    /// cancel.
    /// </summary>
    private CancellationTokenSource? active;
    /// <summary>
    /// True from the moment RunAsync locks the controls until its final cleanup; it blocks
    /// re-entry, the footer actions and closing the window.
    /// </summary>
    private bool busy;

    public NetworkDiagnosticsWindow()
    {
        Title = Local("ZENVALOR - Network Diagnostics", "ZENVALOR - Diagnostico de red");
        Width = 1200; Height = 820; MinWidth = 720; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Colour("#111722"); Foreground = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22), LastChildFill = true };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "ZENVALOR", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Colour("#E5BC66") });
        header.Children.Add(new TextBlock { Text = "SOFTWARE INSTALLER PRO", Foreground = Colour("#9CAEC6") });
        header.Children.Add(new TextBlock { Text = Local("Advanced Network Diagnostics Centre", "Centro avanzado de diagnostico de red"), FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 15, 0, 8) });
        header.Children.Add(new TextBlock { Text = Local("Test only computers and networks you are authorized to inspect.", "Analice solo equipos y redes autorizados."), Foreground = Colour("#9CAEC6"), TextWrapping = TextWrapping.Wrap });
        var targetRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        targetRow.Children.Add(new TextBlock { Text = Local("Target:", "Destino:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        target.Width = 280; target.Padding = new Thickness(8);
        target.Background = Colour("#202C3E"); target.Foreground = Brushes.White;
        target.Margin = new Thickness(0, 0, 15, 0);
        target.ToolTip = Local("Enter a hostname or IP address", "Introduzca un nombre o direccion IP");
        targetRow.Children.Add(target);
        targetRow.Children.Add(new TextBlock { Text = Local("TCP port:", "Puerto TCP:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The port text is passed to the service for every operation, but RunAsync validates it
        // and shows it in the confirmation only for the TCP operation.
        port.Text = "443"; port.Width = 85; port.Padding = new Thickness(8);
        port.Background = Colour("#202C3E"); port.Foreground = Brushes.White;
        targetRow.Children.Add(port);
        header.Children.Add(targetRow);
        AddTool("Inventory", "Network inventory", "Inventario de red");
        AddTool("WiFi", "Wi-Fi diagnostics", "Diagnostico Wi-Fi");
        AddTool("Ping", "Ping", "Ping");
        AddTool("DNS", "DNS lookup", "Consulta DNS");
        AddTool("Trace", "Traceroute", "Trazado de ruta");
        AddTool("TCP", "TCP connectivity", "Conexion TCP");
        AddTool("NAS", "NAS / SMB test", "Prueba NAS / SMB");
        AddTool("Firewall", "Firewall profiles", "Perfiles de firewall");
        AddTool("Connections", "Active connections", "Conexiones activas");
        AddTool("Routes", "Routing table", "Tabla de rutas");
        AddTool("Neighbors", "ARP cache", "Cache ARP");
        AddTool("Statistics", "Interface statistics", "Estadisticas de red");
        // The scroll viewer caps the area for the twelve tool buttons at 180 pixels, so a narrow
        // window scrolls the buttons instead of squeezing the console.
        var toolScroll = new ScrollViewer { Content = tools, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        header.Children.Add(toolScroll);
        status.Text = Local("Ready for network diagnostics.", "Preparado para diagnosticar la red.");
        status.Foreground = Colour("#70D6A4");
        status.Margin = new Thickness(0, 10, 0, 10);
        status.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(status);
        progress.Height = 10;
        progress.Foreground = Colour("#70D6A4");
        header.Children.Add(progress);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel();
        var export = MakeButton(Local("Export report", "Exportar informe"), false);
        // Errors from the save dialog or the file write go to the console, so they do not escape
        // the click handler.
        export.Click += (_, _) => { if (!busy) try { ExportReport(); } catch (Exception ex) { Append("[ERROR] " + ex.Message); } };
        controls.Children.Add(export);
        var clear = MakeButton(Local("Clear console", "Limpiar consola"), false);
        clear.Click += (_, _) => { if (!busy) output.Clear(); };
        controls.Children.Add(clear);
        var copy = MakeButton(Local("Copy results", "Copiar resultados"), false);
        // Copying needs console text that is not blank and a Yes on the privacy warning; a
        // clipboard error is logged instead of thrown.
        copy.Click += (_, _) => { if (!busy && !string.IsNullOrWhiteSpace(output.Text) && ConfirmExport()) try { Clipboard.SetText(output.Text); } catch (Exception ex) { Append("[ERROR] " + ex.Message); } };
        controls.Children.Add(copy);
        footer.Children.Add(controls);
        cancel.Content = Local("Cancel diagnostic", "Cancelar diagnostico");
        cancel.Background = Colour("#8A3434"); cancel.Foreground = Brushes.White;
        cancel.Padding = new Thickness(12, 8, 12, 8); cancel.IsEnabled = false;
        // The button disables itself before cancelling, so repeated clicks do nothing; the token
        // reaches the service through RunAsync.
        cancel.Click += (_, _) => { cancel.IsEnabled = false; active?.Cancel(); };
        footer.Children.Add(cancel);
        footer.Children.Add(new TextBlock { Text = "Developed by Jane Roe", Foreground = Colour("#E5BC66"), Margin = new Thickness(0, 12, 0, 0) });
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        output.IsReadOnly = true; output.Background = Colour("#0D121C"); output.Foreground = Colour("#DCE7F5");
        output.FontFamily = new FontFamily("Consolas"); output.FontSize = 13; output.Padding = new Thickness(12);
        output.AcceptsReturn = true; output.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        output.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; output.Margin = new Thickness(0, 12, 0, 12);
        root.Children.Add(output);
        Content = root;
        // Closing is refused while busy, because the awaited run still writes to this window's
        // controls when it resumes.
        Closing += (_, e) => { if (busy) { e.Cancel = true; Append(Local("Cancel the active diagnostic first.", "Cancele primero el diagnostico.")); } };
        Append("ZENVALOR NETWORK CENTRE");
        Append(Local("Select a diagnostic operation.", "Seleccione una operacion."));
    }

    /// <summary>
    /// Primary buttons (gold with black text) are used for the tools, and the footer actions use
    /// the dark style.
    /// </summary>
    private Button MakeButton(string title, bool primary) => new()
    {
        Content = title,
        Background = Colour(primary ? "#E5BC66" : "#293548"),
        Foreground = primary ? Brushes.Black : Brushes.White,
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 0, 8, 8)
    };

    private void AddTool(string operation, string english, string spanish)
    {
        // The label is fixed when the window is built, but the click handler calls Local again, so
        // the console title follows the language in force at click time.
        var button = MakeButton(Local(english, spanish), true);
        // The handler is async void, so a throw from validation in RunAsync would be lost; it is
        // caught here and logged instead.
        button.Click += async (_, _) => { if (!busy) try { await RunAsync(operation, Local(english, spanish)); } catch (Exception ex) { Append("[ERROR] " + ex.Message); } };
        tools.Children.Add(button);
    }

    private void Append(string message)
    {
        // Caps the console at 6,000,000 characters by clearing it first. For example, 5,999,000
        // existing characters plus a 2,000-character message clears the console, and only the new
        // line remains.
        if (output.Text.Length + message.Length > 6000000) output.Clear();
        if (message.Length > 6000000) message = message[..6000000];
        output.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}" + Environment.NewLine);
        output.ScrollToEnd();
    }

    private async System.Threading.Tasks.Task RunAsync(string operation, string title)
    {
        // Returns silently if this window or any other operation tracked by the global manager is
        // already running.
        if (busy || GlobalOperationManager.IsBusy) return;
        // Both text boxes are read here on the UI thread, because the background task cannot touch
        // WPF controls.
        string host = target.Text;
        string selectedPort = port.Text;
        if (NetworkDiagnosticsService.RequiresTarget(operation))
        {
            // The validated value replaces the raw text, so the confirmation and the service both
            // see the validated host.
            host = NetworkDiagnosticsService.ValidateHost(host);
            if (operation == "TCP") NetworkDiagnosticsService.ValidatePort(selectedPort);
            string confirmation = Local("Run an authorized network test against:", "Ejecutar una prueba autorizada contra:") + "\n\n" + host;
            if (operation == "TCP") confirmation += "\nTCP port: " + selectedPort;
            if (operation == "NAS") confirmation += "\nTCP port: 445";
            // No is the default button, and any answer but Yes aborts before a lease is taken or
            // the UI changes.
            if (MessageBox.Show(this, confirmation, "ZENVALOR", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        }
        using GlobalOperationManager.OperationLease? lease = GlobalOperationManager.TryAcquire("Network Diagnostics");
        // A null lease means another holder has it; the method returns without a message, and the
        // using statements release the lease and token source at method exit.
        if (lease is null) return;
        using CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(2));
        // The source cancels itself after two minutes, so a timeout and a Cancel click both arrive
        // as OperationCanceledException.
        active = cancellation;
        busy = true; tools.IsEnabled = false; controls.IsEnabled = false; target.IsEnabled = false; port.IsEnabled = false; cancel.IsEnabled = true;
        progress.IsIndeterminate = true;
        DateTime started = DateTime.UtcNow;
        // These start as "Failed" and null so that a general exception records a failure with no
        // exit code in history.
        string resultStatus = "Failed";
        int? exitCode = null;
        try
        {
            status.Text = title;
            Append("========================================");
            Append(title.ToUpperInvariant());
            // Task.Run keeps the service work off the UI thread; the await resumes on the UI
            // thread, so the Append calls after it are allowed.
            NetworkDiagnosticResult result = await System.Threading.Tasks.Task.Run(
                () => NetworkDiagnosticsService.RunAsync(operation, host, selectedPort, cancellation.Token));
            Append(result.Output);
            exitCode = result.ExitCode;
            // A result that is not Completed still counts as a normal return, with the warnings
            // text rather than an error.
            resultStatus = result.Completed ? "Diagnostic completed" : "Diagnostic returned warnings or failure";
            Append(resultStatus);
            status.Text = resultStatus;
        }
        catch (OperationCanceledException) { resultStatus = "Cancelled or timed out"; status.Text = resultStatus; Append(resultStatus); }
        catch (Exception ex)
        {
            status.Text = "Diagnostic failed";
            Append("[ERROR] " + ex.Message);
        }
        finally
        {
            // Clearing active first means a late Cancel click cannot reach a disposed source.
            active = null;
            // A false return from Record is logged with its message, and so is any exception; the
            // inner finally re-enables the controls even if logging itself throws.
            try { if (!OperationHistoryService.Record(title, "Network Diagnostic", "Windows Networking", resultStatus, started, exitCode, out string historyMessage)) Append("[HISTORY] " + historyMessage); }
            catch (Exception ex) { Append("[HISTORY] " + ex.Message); }
            finally { busy = false; tools.IsEnabled = true; controls.IsEnabled = true; target.IsEnabled = true; port.IsEnabled = true; cancel.IsEnabled = false; progress.IsIndeterminate = false; }
        }
    }

    /// <summary>
    /// No is the default, so only an explicit Yes allows the export or copy.
    /// </summary>
    private bool ConfirmExport() => MessageBox.Show(this,
        Local("Network results may contain private IP addresses, MAC addresses, hostnames, Wi-Fi details and connection information. Share only with authorized recipients. Continue?",
              "Los resultados pueden contener direcciones IP, MAC, nombres de equipo y datos Wi-Fi. Comparta solo con destinatarios autorizados. Continuar?"),
        "ZENVALOR", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes;

    private void ExportReport()
    {
        // An empty console returns before the privacy warning is shown.
        if (string.IsNullOrWhiteSpace(output.Text)) return;
        if (!ConfirmExport()) return;
        // The default file name carries the local time to the second, so repeated exports in a
        // session get distinct names.
        SaveFileDialog save = new()
        {
            Filter = "Text report (*.txt)|*.txt",
            FileName = "Zenvalor-NetworkReport-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != true) return;
        // The file is the fixed header lines followed by the console text, in UTF-8 without a
        // byte-order mark; an existing file is replaced after the overwrite prompt.
        File.WriteAllText(save.FileName, "ZENVALOR SOFTWARE INSTALLER PRO\nADVANCED NETWORK DIAGNOSTICS\nDeveloped by Jane Roe\n\n" + output.Text, new UTF8Encoding(false));
        Append("[OK] Network report exported.");
    }

    /// <summary>
    /// Parses a hex colour string; a string that cannot be parsed throws here.
    /// </summary>
    private static Brush Colour(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    /// <summary>
    /// Only the exact value "es" selects Spanish; any other value, including null, gives English.
    /// </summary>
    private string Local(string en, string es) =>
        LanguageService.CurrentLanguage == "es" ? es : en;
}
