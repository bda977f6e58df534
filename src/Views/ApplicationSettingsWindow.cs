/*
 * Builds the settings window entirely in code, and puts the saved preferences into its controls.
 * The constructor loads the stored settings into the shared `settings` field, then lays out a
 * header, a footer with a status line and buttons, and a scrollable list of card sections. Last,
 * it calls `PopulateControls` to copy that field into the language box and the maximized check
 * box. `Save_Click` copies the controls back into the same field and hands it to
 * `ApplicationSettingsService.Save`. `Reset_Click` swaps in a fresh `ApplicationSettings` and
 * repopulates without saving. All localized text goes through `Local`, so labels follow the
 * language active when the window was built, not the one picked in the combo box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Models;
using ValsaNex.Services;
namespace ValsaNex.Views;
/// <summary>Global TSI PRO settings center.</summary>
public sealed class ApplicationSettingsWindow:Window
{
    private readonly ComboBox language=new();
    private readonly CheckBox maximized=new();
    private readonly TextBlock status=new();
    /// <summary>
    /// This field is shared by `PopulateControls`, `Save_Click` and `Reset_Click`. The constructor
    /// overwrites this initial instance with the loaded one, and a reset replaces it whole.
    /// </summary>
    private ApplicationSettings settings=new();
    public ApplicationSettingsWindow()
    {
        // Loading has to happen before `PopulateControls` runs at the end of the constructor, or
        // the controls would show the defaults of the initial instance.
        settings=ApplicationSettingsService.Load();
        Title=Local("ZENVALOR - Settings Centre","ZENVALOR - Configuracion");
        Width=900;Height=780;MinWidth=640;MinHeight=500;Background=ColorBrush("#111722");Foreground=Brushes.White;
        FontFamily=new FontFamily("Segoe UI");WindowStartupLocation=WindowStartupLocation.CenterOwner;

        // The header and footer are docked before the scroll viewer is added. This lets the last
        // child, which is not given a dock side, fill the space left between them.
        DockPanel root=new() { Margin=new Thickness(24) };
        StackPanel header=new();
        header.Children.Add(new TextBlock { Text="ZENVALOR",FontSize=30,FontWeight=FontWeights.Bold,Foreground=ColorBrush("#E5BC66") });
        header.Children.Add(new TextBlock { Text="SOFTWARE INSTALLER PRO",Foreground=ColorBrush("#AAB5C5") });
        header.Children.Add(new TextBlock { Text=Local("Developed by Alex Morgan","Desarrollado por Alex Morgan"),Foreground=ColorBrush("#E5BC66") });
        header.Children.Add(new TextBlock
        {
            Text=Local("Professional Settings Centre","Centro de configuracion"),
            FontSize=25,
            FontWeight=FontWeights.SemiBold,
            Margin=new Thickness(0,20,0,15)
        });
        DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        StackPanel footer=new();
        status.Foreground=ColorBrush("#E5BC66");
        status.TextWrapping=TextWrapping.Wrap;
        status.Margin=new Thickness(0,8,0,10);
        footer.Children.Add(status);
        WrapPanel actions=new();
        AddButton(actions,Local("Save preferences","Guardar preferencias"),Save_Click);
        AddButton(actions,
                          Local("Reset preferences",
                                "Restablecer preferencias"),
                          Reset_Click);
        AddButton(actions, Local("Close", "Cerrar"),
                  (_,_)=>Close());
        footer.Children.Add(actions);
        DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);

        StackPanel content=new();
        StackPanel general=AddSection(content,Local("General preferences","Preferencias generales"));
        general.Children.Add(new TextBlock { Text=Local("Application language","Idioma de la aplicacion"),Foreground=Brushes.White,Margin=new Thickness(0,0,0,8) });
        // The `Tag` strings are what `settings.Language` stores. `PopulateControls` matches
        // against them, and `Save_Click` writes them back.
        language.Items.Add(new ComboBoxItem { Content=Local("Windows system language","Idioma del sistema Windows"),Tag="system" });
        language.Items.Add(new ComboBoxItem { Content="English",Tag="en" });
        language.Items.Add(new ComboBoxItem { Content="Español",Tag="es" });
        language.Height=36;
        language.Margin=new Thickness(0,0,0,16);
        general.Children.Add(language);
        maximized.Content=Local("Start application maximized","Iniciar aplicacion maximizada");
        maximized.Foreground=Brushes.White;
        general.Children.Add(maximized);
        StackPanel storage=AddSection(content,Local("Storage information","Informacion de almacenamiento"));
        AddInformation(storage,
                       Local("Storage mode",
                             "Modo de almacenamiento"),
                       ApplicationStorageService.IsPortable ?
                           Local("Portable","Portatil") :
                           Local("Installed","Instalado"));
        AddInformation(storage,
                       Local("Application directory",
                             "Directorio de aplicacion"),
                       ApplicationStorageService.ApplicationDirectory);
        AddInformation(storage,
                       Local("Data directory",
                             "Directorio de datos"),
                       ApplicationStorageService.DataRoot);
        AddInformation(storage,Local("Settings file","Archivo de configuracion"),ApplicationSettingsService.SettingsFile);
        StackPanel security=AddSection(content,Local("Security policy","Politica de seguridad"));
        AddInformation(security,"SHA-256",Local("Installer integrity verification","Verificacion de integridad"));
        AddInformation(security,"Authenticode",Local("Digital signature assessment","Evaluacion de firmas digitales"));
        AddInformation(security,Local("Administrator access","Acceso de administrador"),Local("Requested only when required","Solicitado cuando sea necesario"));
        AddInformation(security, Local("Network credentials", "Credenciales de red"),
                       Local("Managed by Windows", "Administradas por Windows"));
        StackPanel about=AddSection(content,
                                    Local("About TSI PRO",
                                          "Acerca de TSI PRO"));
        AddInformation(about, "ZENVALOR SOFTWARE INSTALLER PRO",
                       "Developed by Alex Morgan");
        AddInformation(about, "Zenvalor Creative Tech",
                       "© 2026 Zenvalor Creative Tech");
        AddInformation(about,
                       Local("Product philosophy",
                             "Filosofia del producto"),
                       "Built for performance.\nDesigned for " +
                           "simplicity.\nEngineered for trust.");
        // Horizontal scrolling is disabled, so long values such as directory paths wrap to the
        // window width instead of widening the content.
        root.Children.Add(new ScrollViewer { Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled });
        Content=root;
        // This runs after the combo box items exist, because the selection is made by finding a
        // matching item.
        PopulateControls();
    }
    /// <summary>
    /// Wraps a titled panel in a rounded card, adds the card to `parent`, and returns the inner
    /// panel so callers add rows inside the card rather than after it.
    /// </summary>
    private StackPanel AddSection(StackPanel parent,string title)
    {
        StackPanel panel=new();
        panel.Children.Add(new TextBlock
        {
            Text=title,
            FontSize=18,
            FontWeight=FontWeights.SemiBold,
            Foreground=ColorBrush("#E5BC66"),
            Margin=new Thickness(0,0,0,16)
        });
        parent.Children.Add(new Border
        {
            Background=ColorBrush("#202C3E"),
            BorderBrush=ColorBrush("#35445B"),
            BorderThickness=new Thickness(1),
            CornerRadius=new CornerRadius(8),
            Padding=new Thickness(18),Margin=new Thickness(0,0,0,14),
            Child=panel
        });
        return panel;
    }
    /// <summary>
    /// Adds a label line and then a wrapped value line beneath it. The bottom margin on the value
    /// separates one pair from the next.
    /// </summary>
    private void AddInformation(StackPanel panel,string label,string value)
    {
        panel.Children.Add(new TextBlock { Text=label,Foreground=ColorBrush("#E5BC66"),FontWeight=FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text=value,Foreground=ColorBrush("#C6D2E3"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,12) });
    }
    /// <summary>
    /// The handler is attached directly, so the Close button can pass a lambda while Save and Reset
    /// pass methods.
    /// </summary>
    private void AddButton(WrapPanel panel,string label,RoutedEventHandler handler)
    {
        Button button=new Button{
            Content=label, Background=ColorBrush("#293548"),
                    Foreground=Brushes.White,
            Padding=new Thickness(16,10,16,10),
            Margin=new Thickness(0,0,8,0),
                    BorderThickness=new Thickness(0)
        };
        button.Click+=handler;
        panel.Children.Add(button);
    }
    private void PopulateControls()
    {
        // Selects the first item whose `Tag` equals the stored code; for example "es" selects the
        // Español item. If nothing matches, `SelectedItem` is left unchanged, so after a reset the
        // earlier choice can stay shown.
        foreach(object item in language.Items)
        {
            if(item is ComboBoxItem option&&option.Tag?.ToString()==settings.Language)
            {
                language.SelectedItem=option;break;
            }
        }
        maximized.IsChecked=settings.StartMaximized;
    }
    private void Save_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            // With no selected item the method returns quietly: nothing is saved and the status
            // line does not change.
            ComboBoxItem?selected=language.SelectedItem as ComboBoxItem;
            if(selected==null)return;
            // An item without a `Tag` falls back to "system".
            settings.Language=selected.Tag?.ToString()??"system";
            // `IsChecked` is a nullable bool, so comparing it with `true` turns both null and
            // false into false.
            settings.StartMaximized=maximized.IsChecked==true;
            // The field is updated before this call. If the save throws, the window still keeps
            // the new values in memory.
            ApplicationSettingsService.Save(settings);
            status.Foreground=ColorBrush("#70D6A4");
            status.Text=
                Local("Preferences saved. Restart TSI PRO to apply your " +
                          "settings.",
                      "Preferencias guardadas. Reinicia TSI PRO para aplicar " +
                          "los cambios.");
        }
        catch(Exception ex)
        {
            // Errors are shown in red in the status line instead of being rethrown, so the window
            // stays open.
            status.Foreground=ColorBrush("#EF8585");status.Text=ex.Message;
        }
    }
    private void Reset_Click(object sender,RoutedEventArgs e)
    {
        // The default button is No, and any answer other than Yes leaves the settings untouched.
        if(MessageBox.Show(this,Local("Restore default application preferences? Software repositories and history will not be deleted.","Restablecer preferencias? Los repositorios y el historial no se eliminaran."),"ZENVALOR",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        // The defaults are only put into the controls here; nothing is written until Save is
        // clicked. The status line keeps whatever colour it last had.
        settings=new ApplicationSettings();PopulateControls();status.Text=Local("Defaults selected. Click Save to apply.","Valores seleccionados. Pulsa Guardar.");
    }
    /// <summary>
    /// Parses a hex colour string such as "#111722" into a new brush on every call. The `!` asserts
    /// that the conversion result is not null.
    /// </summary>
    private static Brush ColorBrush(string value){return(Brush)new BrushConverter().ConvertFromString(value)!;}
    /// <summary>
    /// Returns the Spanish text only when the current language code is exactly "es"; every other
    /// value, including "system", gets English.
    /// </summary>
    private static string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;
}
