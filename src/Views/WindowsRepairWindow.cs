/*
 * Builds a code-only WPF window with seven maintenance cards, a status line, a read-only console
 * and export and clear buttons, with each label chosen in English or Spanish by Local. Clicking a
 * card runs ExecuteAsync. It checks administrator rights, takes a global operation lease, asks for
 * confirmation or a report path, then streams the service's progress lines into the console
 * through Log. The busy flag is set for the length of a run and blocks a second run, export and
 * closing the window, while the finally block restores the disabled controls.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ValsaNex.Services;

namespace ValsaNex.Views;

public class WindowsRepairWindow : Window
{
    /// <summary>
    /// Read-only console shared by Log, the clear button, the export handler and the finally block
    /// that decides whether export is available.
    /// </summary>
    private readonly TextBox output=new();
    private readonly TextBlock status=new();
    /// <summary>
    /// Holds the cards added by AddTool; disabling this panel during a run disables every card at
    /// once.
    /// </summary>
    private readonly WrapPanel tools=new();
    private readonly Button exportButton=new();
    private readonly Button clearButton=new();
    /// <summary>
    /// True only between the lock-down in ExecuteAsync and its finally block; the Closing handler
    /// and Export_Click both check it.
    /// </summary>
    private bool busy;

    private static Brush ColorBrush(string color)
        => (Brush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Returns the Spanish text only when the current language is exactly "es", otherwise English.
    /// Texts set in the constructor are fixed when the window is built, while status texts are
    /// chosen again at each call.
    /// </summary>
    private string Local(string en,string es)
        => LanguageService.CurrentLanguage=="es"?es:en;

    public WindowsRepairWindow()
    {
        Title=Local(
            "ZENVALOR - Windows Repair Centre",
            "ZENVALOR - Reparacion de Windows");
        Width=1150;
        Height=820;
        MinWidth=720;
        MinHeight=600;
        Background=ColorBrush("#111722");
        Foreground=Brushes.White;
        FontFamily=new FontFamily("Segoe UI");
        WindowStartupLocation=WindowStartupLocation.CenterOwner;

        var root=new DockPanel{Margin=new Thickness(24)};

        var header=new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text="ZENVALOR",
            FontSize=30,
            FontWeight=FontWeights.Bold,
            Foreground=ColorBrush("#E5BC66")
        });
        header.Children.Add(new TextBlock
        {
            Text="SOFTWARE INSTALLER PRO",
            Foreground=ColorBrush("#AAB5C5")
        });
        header.Children.Add(new TextBlock
        {
            Text=Local("Developed by Cytania","Desarrollado por Cytania"),
            Foreground=ColorBrush("#E5BC66")
        });
        header.Children.Add(new TextBlock
        {
            Text=Local(
                "Windows Repair Centre",
                "Centro de reparacion de Windows"),
            FontSize=25,
            FontWeight=FontWeights.SemiBold,
            Margin=new Thickness(0,18,0,8)
        });

        // Checked once here only for the banner; ExecuteAsync checks again before each run.
        bool isAdmin=WindowsRepairService.IsAdministrator();

        header.Children.Add(new TextBlock
        {
            Text=isAdmin
                ? Local(
                    "Administrator privileges detected",
                    "Privilegios de administrador detectados")
                : Local(
                    "Standard user mode - privileged tools unavailable",
                    "Modo usuario - herramientas privilegiadas no disponibles"),
            Foreground=isAdmin
                ? ColorBrush("#70D6A4")
                : ColorBrush("#E5BC66"),
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,0,0,15)
        });

        DockPanel.SetDock(header,Dock.Top);
        root.Children.Add(header);

        var bottom=new StackPanel();

        status.Text=Local(
            "Ready for maintenance.",
            "Listo para mantenimiento.");
        status.Foreground=ColorBrush("#70D6A4");
        status.TextWrapping=TextWrapping.Wrap;
        status.Margin=new Thickness(0,12,0,6);

        bottom.Children.Add(status);

        var actions=new WrapPanel();

        ConfigureButton(
            exportButton,
            Local("Export operation report","Exportar informe"));
        exportButton.Click+=Export_Click;
        // Export stays off until a run leaves text in the console.
        exportButton.IsEnabled=false;

        ConfigureButton(
            clearButton,
            Local("Clear console","Limpiar consola"));
        // Clearing the console also disables export, since nothing is left to save.
        clearButton.Click+=delegate
        {
            output.Clear();
            exportButton.IsEnabled=false;
        };

        actions.Children.Add(exportButton);
        actions.Children.Add(clearButton);
        bottom.Children.Add(actions);

        DockPanel.SetDock(bottom,Dock.Bottom);
        root.Children.Add(bottom);

        var content=new Grid();
        // Row 0 holds the tool cards and row 2 the console, splitting the remaining height 2:3;
        // the fixed 10-pixel row 1 is only a gap between them.
        content.RowDefinitions.Add(
            new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});
        content.RowDefinitions.Add(
            new RowDefinition{Height=new GridLength(10)});
        content.RowDefinitions.Add(
            new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});

        // The third argument is the operation key passed to the service, and the fourth marks
        // tools that need a Yes confirmation. Only the battery report skips the administrator
        // check in ExecuteAsync.
        AddTool(
            "01",
            Local("SFC Verification","Verificacion SFC"),
            "SfcVerify",
            false);

        AddTool(
            "02",
            Local("SFC Repair","Reparacion SFC"),
            "SfcRepair",
            true);

        AddTool(
            "03",
            "DISM CheckHealth",
            "DismCheck",
            false);

        AddTool(
            "04",
            "DISM ScanHealth",
            "DismScan",
            false);

        AddTool(
            "05",
            "DISM RestoreHealth",
            "DismRepair",
            true);

        AddTool(
            "06",
            Local("CHKDSK Scan","Analisis CHKDSK"),
            "DiskScan",
            true);

        AddTool(
            "07",
            Local(
                "Battery Report",
                "Informe de bateria"),
            "BatteryReport",
            false);

        // Horizontal scrolling is disabled so the WrapPanel wraps cards onto new rows instead of
        // growing sideways; a vertical bar appears when the rows overflow.
        var toolsScroll=new ScrollViewer
        {
            Content=tools,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled
        };

        Grid.SetRow(toolsScroll,0);
        content.Children.Add(toolsScroll);

        output.Background=ColorBrush("#0D121C");
        output.Foreground=ColorBrush("#C6D2E3");
        output.BorderBrush=ColorBrush("#35445B");
        output.FontFamily=new FontFamily("Consolas");
        output.FontSize=12;
        output.Padding=new Thickness(12);
        output.IsReadOnly=true;
        output.AcceptsReturn=true;
        output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        output.HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;

        Grid.SetRow(output,2);
        content.Children.Add(output);

        root.Children.Add(content);

        Content=root;

        // While a run is in progress the window refuses to close and tells the user to wait.
        Closing+=(_,cancel)=>
        {
            if(busy)
            {
                cancel.Cancel=true;
                MessageBox.Show(
                    this,
                    Local(
                        "Wait until the current operation finishes.",
                        "Espera a que termine la operacion actual."));
            }
        };
    }

    private void ConfigureButton(
        Button button,
        string text)
    {
        button.Content=text;
        button.Background=ColorBrush("#293548");
        button.Foreground=Brushes.White;
        button.Padding=new Thickness(14,10,14,10);
        button.Margin=new Thickness(0,4,8,4);
        button.BorderThickness=new Thickness(0);
    }

    /// <summary>
    /// Builds one card: number, name and a label saying whether authorization is needed, inside a
    /// fixed 220 by 115 button. The click handler captures this card's operation, name and flag, so
    /// each card starts its own tool.
    /// </summary>
    private void AddTool(
        string number,
        string name,
        string operation,
        bool maintenance)
    {
        var panel=new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text=number,
            FontSize=24,
            Foreground=ColorBrush("#E5BC66")
        });

        panel.Children.Add(new TextBlock
        {
            Text=name,
            FontSize=14,
            Foreground=Brushes.White,
            FontWeight=FontWeights.SemiBold,
            TextWrapping=TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text=maintenance
                ? Local(
                    "Authorization required",
                    "Autorizacion requerida")
                : Local(
                    "Diagnostic / Report",
                    "Diagnostico / Informe"),
            Foreground=maintenance
                ? ColorBrush("#E5BC66")
                : ColorBrush("#AAB5C5"),
            FontSize=11,
            Margin=new Thickness(0,6,0,0)
        });

        var card=new Button
        {
            Width=220,
            Height=115,
            Background=ColorBrush("#202C3E"),
            BorderBrush=ColorBrush("#35445B"),
            BorderThickness=new Thickness(1),
            Padding=new Thickness(14),
            Margin=new Thickness(0,0,10,10),
            HorizontalContentAlignment=HorizontalAlignment.Stretch,
            Content=panel
        };

        card.Click+=async (_,_)=>
            await ExecuteAsync(operation,name,maintenance);

        tools.Children.Add(card);
    }

    /// <summary>
    /// Prefixes each line with the local time, e.g. "[14:05:09] SFC Repair", strips embedded NUL
    /// characters, and scrolls so the newest line stays in view.
    /// </summary>
    private void Log(string message)
    {
        output.AppendText(
            $"[{DateTime.Now:HH:mm:ss}] {message.Replace("\0","")}{Environment.NewLine}");
        output.ScrollToEnd();
    }

    /// <summary>
    /// Steps run in a fixed order: re-entry guard, administrator check, global lease, confirmation,
    /// optional save dialog, then UI lock-down and the service call. Any return before the
    /// lock-down leaves the window unchanged. The using declaration releases the lease on every
    /// exit path, including after the await.
    /// </summary>
    private async Task ExecuteAsync(
        string operation,
        string name,
        bool maintenance)
    {
        // Catches a second click that arrives before the tools panel is disabled.
        if(busy)
        {
            return;
        }

        // The battery report is the one operation allowed without administrator rights.
        if(operation!="BatteryReport"&&
           !WindowsRepairService.IsAdministrator())
        {
            MessageBox.Show(
                this,
                Local(
                    "Administrator privileges are required. Use an authorized administrator session.",
                    "Se requieren privilegios de administrador."),
                "ZENVALOR",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // A null lease means another operation holds it; a using declaration on null is allowed
        // and disposes nothing.
        using var globalLease=
            GlobalOperationManager.TryAcquire("Windows Maintenance");

        if(globalLease==null)
        {
            status.Text=Local(
                "Another operation is running.",
                "Hay otra operacion en curso.");

            return;
        }

        if(maintenance)
        {
            // The default button is No, so pressing Enter cancels the tool.
            var answer=MessageBox.Show(
                this,
                Local(
                    "Run " + name + "?\n\n" +
                    "This operation may modify Windows or filesystem components. Ensure important data is backed up. Do not interrupt the operation.",

                    "Ejecutar " + name + "?\n\n" +
                    "Esta operacion puede modificar componentes de Windows o del sistema de archivos. Realiza una copia de seguridad."),

                "ZENVALOR - Authorization",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if(answer!=MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Stays null for every operation except the battery report, which needs a destination
        // chosen before the run starts.
        string? batteryPath=null;

        if(operation=="BatteryReport")
        {
            var dialog=new SaveFileDialog
            {
                Filter="HTML report (*.html)|*.html",
                FileName="ZENVALOR-Battery-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html",
                DefaultExt=".html",
                AddExtension=true
            };

            // Cancelling here returns before busy is set, so nothing in the window changes.
            if(dialog.ShowDialog(this)!=true)
            {
                return;
            }

            batteryPath=dialog.FileName;
        }

        // From here until the finally block the cards, export and clear are disabled, and busy
        // blocks closing.
        busy=true;
        tools.IsEnabled=false;
        exportButton.IsEnabled=false;
        clearButton.IsEnabled=false;
        status.Foreground=ColorBrush("#E5BC66");
        status.Text=Local(
            "Running operation...",
            "Ejecutando operacion...");
        // Each run starts with an empty console, so an export holds only the latest operation.
        output.Clear();
        Log("ZENVALOR SOFTWARE INSTALLER PRO");
        Log(name);

        try
        {
            // A Progress created on the UI thread posts each reported line back to that thread,
            // which lets Log update the TextBox.
            var progress=new Progress<string>(Log);

            var exitCode=await WindowsRepairService.RunAsync(
                operation,
                progress,
                batteryPath);

            // A zero exit code shows the status in green; any other code, including 3010, shows it
            // in amber.
            status.Foreground=exitCode==0
                ? ColorBrush("#70D6A4")
                : ColorBrush("#E5BC66");

            status.Text=Local(
                $"Operation finished. Exit code: {exitCode}. Review the report.",
                $"Operacion finalizada. Codigo: {exitCode}. Revisa el informe.");

            // The report path is logged only when the run returned 0 and the file exists on disk.
            if(operation=="BatteryReport"&&
               exitCode==0&&
               batteryPath!=null&&
               File.Exists(batteryPath))
            {
                Log("[REPORT] "+batteryPath);
            }

            // The code treats 3010 as a restart request and adds a notice; the amber status set
            // above stays.
            if(exitCode==3010)
            {
                Log(Local(
                    "Windows reports that a restart is required.",
                    "Windows indica que es necesario reiniciar."));
            }
        }
        catch(Exception ex)
        {
            // Exceptions from the service call are logged and turn the status red instead of
            // reaching the click handler.
            Log("[ERROR] "+ex.Message);
            status.Foreground=ColorBrush("#EF8585");
            status.Text=Local(
                "Operation failed.",
                "Error de operacion.");
        }
        finally
        {
            // Runs after success or failure. Export turns on only if the console holds
            // non-whitespace text, which the two header lines logged before the call supply.
            busy=false;
            tools.IsEnabled=true;
            clearButton.IsEnabled=true;
            exportButton.IsEnabled=!string.IsNullOrWhiteSpace(output.Text);
        }
    }

    /// <summary>
    /// Checks busy and empty text even though the button is normally disabled then; the user must
    /// accept a privacy warning (default No) and pick a file before anything is written.
    /// </summary>
    private void Export_Click(object sender,RoutedEventArgs e)
    {
        if(busy||string.IsNullOrWhiteSpace(output.Text))
        {
            return;
        }

        var confirm=MessageBox.Show(
            this,
            Local(
                "The report may contain private computer information. Continue?",
                "El informe puede contener informacion privada. Continuar?"),
            "ZENVALOR",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if(confirm!=MessageBoxResult.Yes)
        {
            return;
        }

        var dialog=new SaveFileDialog
        {
            Filter="Text report (*.txt)|*.txt",
            FileName="ZENVALOR-Repair-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
            DefaultExt=".txt",
            AddExtension=true
        };

        if(dialog.ShowDialog(this)!=true)
        {
            return;
        }

        try
        {
            // Encoding.UTF8 writes a byte-order mark, unlike the settings file. A write error is
            // shown in the status line instead of being thrown.
            File.WriteAllText(
                dialog.FileName,
                output.Text,
                Encoding.UTF8);

            status.Text=Local(
                "Report exported.",
                "Informe exportado.");
        }
        catch(Exception ex)
        {
            status.Text=ex.Message;
        }
    }
}
