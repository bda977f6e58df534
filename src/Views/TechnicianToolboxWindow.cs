/*
 * Builds a bilingual technician window in code: a grid of numbered cards that run a diagnostic,
 * open a Windows utility or open a repair or quick-fix dialog, above a read-only box holding the
 * last result. Diagnostic cards call RunDiagnosticAsync, which takes a lease from
 * GlobalOperationManager, runs TechnicianDiagnosticsService off the UI thread and writes a headed
 * report into the output box. The busy field and the global lease allow one diagnostic at a time,
 * and closing is refused while one runs. Export_Click saves whatever the output box holds as a
 * text file after a privacy prompt.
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

public class TechnicianToolboxWindow : Window
{
    /// <summary>
    /// Set only while RunDiagnosticAsync is running. The repair card, export and the Closing
    /// handler read it, so none of them can act during a run.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Holds the last report or error message. Export reads this text directly, so what is shown is
    /// what gets saved.
    /// </summary>
    private readonly TextBox output = new();
    private readonly TextBlock status = new();
    /// <summary>
    /// CreateCard adds every card here, so cards appear in call order. Disabling this panel greys
    /// out all cards at once.
    /// </summary>
    private readonly WrapPanel tools = new();
    private readonly Button exportButton = new();
    private readonly Button clearButton = new();

    public TechnicianToolboxWindow()
    {
        {
            // The Loaded handler below captures this flag. Loaded can fire more than once, and the
            // flag stops a second quick-fix card from being added.
            var quickFixAdded = false;
            Loaded += (_, _) =>
            {
                if (quickFixAdded)
                    return;

                // This card is built at load time, after cards 01 to 13 were added in the
                // constructor, so it always comes last. Its text uses the language current at
                // load.
                var quickFix = CreateCard("14", Local("Advanced Quick Fix Centre","Centro avanzado de reparacion"), Local("Windows diagnostics and repairs","Diagnostico y reparacion de Windows"));
                // Only the global manager is checked here, not the local busy flag. The dialog is
                // modal and owned by this window.
                quickFix.Click += (_, _) => { if (ValsaNex.Services.GlobalOperationManager.IsBusy){ System.Windows.MessageBox.Show(Local("Another operation is running.","Hay otra operacion en curso."),"ZENVALOR"); return; } new Views.QuickFixCentreWindow{Owner=this}.ShowDialog(); };
                quickFixAdded = true;
            };
        }

        Title = Local("ZENVALOR - Technician Toolbox", "ZENVALOR - Herramientas tecnicas");
        Width = 1250;
        Height = 880;
        MinWidth = 720;
        MinHeight = 600;
        Background = ColorBrush("#111722");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The header and actions are docked first. Content is added last, so the DockPanel's last
        // child fills the space between them.
        var root = new DockPanel { Margin = new Thickness(24) };

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "ZENVALOR",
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
            Text=Local("Developed by Sam Porter","Desarrollado por Sam Porter"),
            Foreground=ColorBrush("#E5BC66"),
            FontSize=12
        });
        header.Children.Add(new TextBlock
        {
            Text=Local("Professional Technician Toolbox","Herramientas profesionales"),
            FontSize=25,
            FontWeight=FontWeights.SemiBold,
            Margin=new Thickness(0,20,0,6)
        });
        header.Children.Add(new TextBlock
        {
            Text=Local("Windows diagnostics and administrative utilities.","Diagnostico de Windows y herramientas administrativas."),
            Foreground=ColorBrush("#AAB5C5"),
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,0,0,14)
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var actions = new StackPanel();
        status.Foreground = ColorBrush("#70D6A4");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin=new Thickness(0,12,0,8);
        status.Text = Local("Ready for diagnostics.","Listo para el diagnostico.");
        actions.Children.Add(status);

        var actionButtons = new WrapPanel();
        ConfigureButton(exportButton, Local("Export diagnostic report","Exportar informe"));
        exportButton.Click += Export_Click;
        // Stays disabled until a diagnostic leaves text in the output box.
        exportButton.IsEnabled = false;
        ConfigureButton(clearButton, Local("Clear results", "Limpiar resultados"));
        // Clearing removes the only exportable content, so export is switched off as well.
        clearButton.Click += (_, _) => { output.Clear(); exportButton.IsEnabled=false; };
        actionButtons.Children.Add(exportButton);
        actionButtons.Children.Add(clearButton);
        actions.Children.Add(actionButtons);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var content = new Grid();
        // Two equal star rows with a fixed 10-pixel gap split the remaining height evenly between
        // the card list and the output box.
        content.RowDefinitions.Add(new RowDefinition{ Height=new GridLength(1,GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition{ Height=new GridLength(10) });
        content.RowDefinitions.Add(new RowDefinition{ Height=new GridLength(1,GridUnitType.Star) });

        // Horizontal scrolling is disabled so the WrapPanel gets a finite width and wraps the
        // cards into rows.
        var scroll = new ScrollViewer{Content=tools,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};

        AddDiagnostic("01", Local("System Information","Informacion del sistema"), "SystemInfo");
        AddDiagnostic("02", Local("Windows Version","Version de Windows"), "WindowsVersion");
        AddDiagnostic("03", Local("Network Information","Informacion de red"), "NetworkInfo");
        AddDiagnostic("04", Local("Routing Table","Tabla de rutas"), "RoutingTable");
        AddDiagnostic("05", Local("Storage Information","Informacion de discos"), "DiskInfo");
        AddWindowsTool("06", Local("Device Manager","Administrador de dispositivos"), "DeviceManager");
        AddWindowsTool("07", Local("Task Manager","Administrador de tareas"), "TaskManager");
        AddWindowsTool("08", Local("Disk Management","Administracion de discos"), "DiskManagement");
        AddWindowsTool("09", Local("Event Viewer","Visor de eventos"), "EventViewer");
        AddWindowsTool("10", Local("Windows Services","Servicios de Windows"), "Services");
        AddWindowsTool("11", Local("Network Adapters","Adaptadores de red"), "NetworkAdapters");
        AddWindowsTool("12", Local("Windows Security","Seguridad de Windows"), "WindowsSecurity");
        var repairHub=CreateCard("13",Local("Windows Repair Centre","Reparacion de Windows"),Local("Windows health and repair tools","Herramientas de reparacion"));
        // The click is ignored while a local run or any global operation is active. Exceptions
        // from opening the dialog go to an owned message box.
        repairHub.Click += (_,_) => { if(busy||ValsaNex.Services.GlobalOperationManager.IsBusy)return; try{new Views.WindowsRepairWindow{Owner=this}.ShowDialog();}catch(Exception ex){System.Windows.MessageBox.Show(this,ex.Message);}};

        Grid.SetRow(scroll,0);
        content.Children.Add(scroll);

        output.Background=ColorBrush("#0D121C");
        output.Foreground=ColorBrush("#C6D2E3");
        output.BorderBrush=ColorBrush("#35445B");
        output.FontFamily=new FontFamily("Consolas");
        output.FontSize=12;
        output.Padding=new Thickness(12);
        output.IsReadOnly=true;
        output.AcceptsReturn=true;
        // Each result line stays on one row; long lines rely on the horizontal scroll bar.
        output.TextWrapping=TextWrapping.NoWrap;
        output.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
        output.HorizontalScrollBarVisibility=ScrollBarVisibility.Auto;
        Grid.SetRow(output,2);
        content.Children.Add(output);

        root.Children.Add(content);
        Content=root;
        // Closing is refused while a diagnostic is awaited, so the finally block can restore the
        // UI before the window goes.
        Closing += (_,e)=>{if(busy)e.Cancel=true;};
    }

    private void ConfigureButton(Button button, string text)
    {
        button.Content=text;
        button.Background=ColorBrush("#293548");
        button.Foreground=Brushes.White;
        button.Padding=new Thickness(14,10,14,10);
        button.Margin=new Thickness(0,4,8,4);
        button.BorderThickness=new Thickness(0);
    }

    private Button CreateCard(string number,string name,string description)
    {
        var panel=new StackPanel();
        panel.Children.Add(new TextBlock{Text=number,Foreground=ColorBrush("#E5BC66"),FontSize=24});
        panel.Children.Add(new TextBlock{Text=name,Foreground=Brushes.White,FontWeight=FontWeights.SemiBold,FontSize=14,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock{Text=description,Foreground=ColorBrush("#AAB5C5"),FontSize=11,Margin=new Thickness(0,6,0,0),TextWrapping=TextWrapping.Wrap});
        var button=new Button{Width=215,Height=110,Margin=new Thickness(0,0,10,10),Padding=new Thickness(14),Background=ColorBrush("#202C3E"),Foreground=Brushes.White,BorderBrush=ColorBrush("#35445B"),BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Stretch,Content=panel};
        tools.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Parses a colour string such as "#111722" with a new BrushConverter on each call.
    /// </summary>
    private static Brush ColorBrush(string color) => (Brush)new BrushConverter().ConvertFromString(color);
    /// <summary>
    /// Spanish is chosen only when the current language is exactly "es"; any other value gives
    /// English. Labels are fixed when built and do not follow later language changes.
    /// </summary>
    private string Local(string en,string es) => LanguageService.CurrentLanguage=="es"?es:en;

    private void AddDiagnostic(string number,string name,string operation)
    {
        var button=CreateCard(number,name,Local("Run diagnostic","Ejecutar diagnostico"));
        // The operation key goes to the service unchanged, and the card label becomes the report
        // heading.
        button.Click += async (_,_) => await RunDiagnosticAsync(operation,name);
    }

    private void AddWindowsTool(string number,string name,string operation)
    {
        var button=CreateCard(number,name,Local("Open Windows utility","Abrir herramienta de Windows"));
        // Only the global manager is checked. A launch failure shows its message in the status
        // line, not in the output box.
        button.Click+=(_,_)=>{ if(ValsaNex.Services.GlobalOperationManager.IsBusy){status.Text=Local("Another operation is running.","Hay otra operacion en curso.");return;} try{TechnicianDiagnosticsService.OpenWindowsTool(operation);status.Text=Local("Opened: ","Abierto: ")+name;}catch(Exception ex){status.Text=ex.Message;}};
    }

    private async Task RunDiagnosticAsync(string operation,string name)
    {
        // Everything before the first await runs synchronously, so busy is already set when a
        // second click arrives, and that click returns here.
        if(busy)return;
        // `using var` keeps the lease until the method returns, after the finally block, so the
        // global operation stays held for the whole run. A null lease means another operation owns
        // it.
        using var lease=GlobalOperationManager.TryAcquire("Technician Diagnostics");
        if(lease==null){status.Text=Local("Another operation is running.","Hay otra operacion en curso.");return;}
        busy=true;
        // Disabling the panel blocks every card, including repair and quick fix, until the finally
        // block.
        tools.IsEnabled=false;exportButton.IsEnabled=false;clearButton.IsEnabled=false;
        status.Foreground=ColorBrush("#E5BC66");
        status.Text=Local("Running: ","Ejecutando: ")+name;
        output.Clear();
        try
        {
            // Task.Run moves the service call off the UI thread and unwraps its task. The
            // continuation resumes on the UI thread, so the output box can be set directly.
            var result=await Task.Run(()=>TechnicianDiagnosticsService.RunAsync(operation));
            // A four-line header goes before the service result: product line, card name, local
            // timestamp and separator.
            output.Text = "ZENVALOR SOFTWARE INSTALLER PRO" + Environment.NewLine + name + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + "================================" + Environment.NewLine + result;
            status.Foreground=ColorBrush("#70D6A4");
            status.Text=Local("Diagnostic finished. Review results.","Diagnostico finalizado. Revisa los resultados.");
        }
        catch(Exception ex)
        {
            // The error message replaces the report, so it is also what export would save.
            output.Text=ex.Message;
            status.Foreground=ColorBrush("#EF8585");
            status.Text=Local("Diagnostic failed.","Error de diagnostico.");
        }
        finally
        {
            busy=false;
            tools.IsEnabled=true;
            clearButton.IsEnabled=true;
            // Export is re-enabled after success or failure whenever the box holds non-blank text,
            // including an exception message.
            exportButton.IsEnabled=!string.IsNullOrWhiteSpace(output.Text);
        }
    }

    private void Export_Click(object sender,RoutedEventArgs e)
    {
        // Repeats the button-state rules as this handler's own precondition.
        if(busy||string.IsNullOrWhiteSpace(output.Text))return;
        // The default button is No, so pressing Enter cancels. Any answer but Yes stops here.
        if(MessageBox.Show(this,Local("Diagnostic reports may contain private computer and network information. Continue?","Los informes pueden contener informacion privada del equipo y de la red. Continuar?"),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        // The suggested name carries a yyyyMMdd-HHmmss timestamp, so exports made in different
        // seconds get distinct names. AddExtension appends .txt if the user leaves it out.
        var dialog=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="ZENVALOR-Diagnostics-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt",DefaultExt=".txt",AddExtension=true};
        // ShowDialog returns a nullable bool, and only true continues.
        if(dialog.ShowDialog(this)!=true)return;
        try
        {File.WriteAllText(dialog.FileName,output.Text,Encoding.UTF8);status.Text=Local("Diagnostic report exported.","Informe exportado.");}
        catch(Exception ex){status.Text=ex.Message;}
    }
}
