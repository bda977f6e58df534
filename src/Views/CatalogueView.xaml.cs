/*
 * Shows a filterable catalogue of software packages, detects which are installed, and installs a
 * confirmed selection one package at a time while keeping two parallel logs. The package list is
 * loaded once, and selection lives on each SoftwarePackage's IsSelected, so it survives filtering,
 * category changes and refreshes. RefreshPackages rebuilds the visible list from the category and
 * search text, then calls UpdateSelectionCount, which also decides whether Install is enabled. The
 * IsInstalling, scanningInventory and loadingInformation flags keep the install, inventory scan
 * and info lookup from overlapping, on top of a GlobalOperationManager lease. Every log line goes
 * through AppendLog, which feeds both buffers and whichever one is currently shown.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using ValsaNex.Models;
using ValsaNex.Services;
using ValsaNex.Repositories;

namespace ValsaNex.Views;

public partial class CatalogueView : UserControl
{
    /// <summary>
    /// Loaded once for the life of the view; every filter, count and install works on these same
    /// objects, so IsSelected and InstallStatus persist between refreshes.
    /// </summary>
    private readonly List<SoftwarePackage> packages = SoftwareRepository.GetPackages().ToList();
    private List<SoftwarePackage> visiblePackages = [];
    /// <summary>
    /// "Software" is the catch-all category: RefreshPackages treats it as no category filter.
    /// </summary>
    private string currentCategory = "Software";
    private bool showTechnicalLog;
    private readonly StringBuilder standardLog = new();
    private readonly StringBuilder technicalLog = new();
    private bool listMode;
    private bool loadingInformation;
    /// <summary>
    /// Makes the storage-failure warning appear at most once per view instance, however many log
    /// writes fail.
    /// </summary>
    private bool logStorageWarningShown;
    private bool scanningInventory;
    public bool IsInstalling { get; private set; }
    /// <summary>
    /// Read by each card's Border through an ElementName binding to CatalogueRoot; 250 is the width
    /// used before the first resize.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty=DependencyProperty.Register("CardWidth",typeof(double),typeof(CatalogueView),new PropertyMetadata(250.0));
    public double CardWidth{get=>(double)GetValue(CardWidthProperty);set=>SetValue(CardWidthProperty,value);}

    public CatalogueView()
    {
        InitializeComponent();
        SizeChanged += (_,_)=>UpdateCardWidth();
        // Re-applies text and card width whenever the view becomes visible again, since the
        // language may have changed while it was hidden.
        IsVisibleChanged += (_,_)=>{if(IsVisible){ApplyLanguage();UpdateCardWidth();}};
        LoadCategory("Software");
    }

    /// <summary>
    /// Any language code other than "es" falls back to English.
    /// </summary>
    private string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;

    public void ApplyLanguage()
    {
        RefreshInventoryButton.Content=Local("Refresh inventory","Actualizar inventario");
        foreach(var package in packages)
            package.RefreshLanguage();

        PageTitle.Text=LanguageService.Translate(currentCategory);
        GridButton.Content=Local("▦ Grid","▦ Cuadrícula");
        ListButton.Content=Local("☰ List","☰ Lista");
        SkippedLabel.Text=Local("Skipped","Omitidos");
        StandardLogButton.Content=Local("Standard log","Registro estándar");
        TechnicalLogButton.Content=Local("Technical log","Registro técnico");
        CopyLogButton.Content=Local("Copy log","Copiar registro");
        ClearLogButton.Content=Local("Clear log","Limpiar registro");
        // Called last so the count texts are rebuilt in the new language.
        UpdateSelectionCount();
    }

    public void LoadCategory(string category)
    {
        // Category switches are ignored during an install so the list and the selected batch stay
        // stable.
        if(IsInstalling)return;
        currentCategory=category;
        // Clearing the box may raise TextChanged and refresh by itself; the explicit refresh below
        // covers the case where the text was already empty.
        SearchBox.Text="";
        ApplyLanguage();
        RefreshPackages();
    }

    private void UpdateCardWidth()
    {
        double width=ActualWidth;
        // ActualWidth is 0 before the first layout pass; skipping keeps the last CardWidth instead
        // of collapsing the cards.
        if(width<=0)return;
        if(listMode){ CardWidth=Math.Max(120,width-16);return; }
        // Fits as many 250-wide columns as possible, e.g. width 1000 gives 4 columns and cards of
        // 1000/4-16 = 234; the 16 matches the card's 8-pixel margin on each side. Width 200 still
        // gives 1 column (184), and anything under 136 is held at 120.
        int columns=Math.Max(1,(int)Math.Floor(width/250.0));
        CardWidth=Math.Max(120,(width/columns)-16);
    }

    private void GridView_Click(object sender,RoutedEventArgs e)
    {
        listMode=false;
        // Marks the active mode in the same shade as the card border brush, while the other button
        // goes back to its default background.
        GridButton.Background=new SolidColorBrush(Color.FromRgb(90,75,43));
        ListButton.ClearValue(BackgroundProperty);
        UpdateCardWidth();
    }

    private void ListView_Click(object sender,RoutedEventArgs e)
    {
        listMode=true;
        ListButton.Background=new SolidColorBrush(Color.FromRgb(90,75,43));
        GridButton.ClearValue(BackgroundProperty);
        UpdateCardWidth();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the refresh while PackageList is not yet connected.
        if(PackageList is null)return;
        RefreshPackages();
    }

    private void RefreshPackages()
    {
        string query = SearchBox.Text.Trim();
        // A package must match the category (or the category is "Software") and, when the query is
        // non-blank, contain it case-insensitively in its name, publisher, package id or
        // translated category; results are sorted by name.
        visiblePackages = packages
            .Where(p => currentCategory == "Software" || p.Category == currentCategory)
            .Where(p => string.IsNullOrWhiteSpace(query)
                || p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.PackageId.Contains(query, StringComparison.OrdinalIgnoreCase)
                || LanguageService.Translate(p.Category).Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name)
            .ToList();

        // Clearing ItemsSource before assigning it makes the ItemsControl regenerate every card,
        // so changed IsSelected and InstallStatus values are read again.
        PackageList.ItemsSource = null;
        PackageList.ItemsSource = visiblePackages;
        EmptyMessage.Visibility = visiblePackages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelectionCount();
    }

    private void UpdateSelectionCount()
    {
        // Guards against being called before these elements are connected.
        if (SelectedCount is null || AvailableCount is null)
            return;

        // Counts selections over all packages, not only the visible ones, because an install takes
        // every selected package.
        int selected = packages.Count(p => p.IsSelected);
        SelectedCount.Text = Local($"{selected} selected", $"{selected} seleccionados");
        AvailableCount.Text = Local($"{visiblePackages.Count} applications available", $"{visiblePackages.Count} aplicaciones disponibles");
        // Install stays off with nothing selected and while an install or inventory scan is
        // running.
        InstallButton.IsEnabled = selected > 0 && !IsInstalling && !scanningInventory;
    }

    private async void RefreshInventory_Click(object sender, RoutedEventArgs e)
    {
        using GlobalOperationManager.OperationLease? lease=GlobalOperationManager.TryAcquire("Software Inventory");
        if(lease is null)
        {
            MessageBox.Show(LanguageService.CurrentLanguage=="es"
                ? "Hay otra operacion en curso."
                : "Another operation is currently running.");
            return;
        }
        // Returning here still disposes the lease through the using declaration, as every other
        // exit path does.
        if(IsInstalling || scanningInventory || loadingInformation)return;
        scanningInventory=true;
        RefreshInventoryButton.IsEnabled=false;
        InstallButton.IsEnabled=false;
        try
        {
            int total=packages.Count;
            int scanned=0;
            // Packages are checked one after another, and the status line shows a 1-based
            // position, e.g. "Scanning 3/40".
            foreach(SoftwarePackage package in packages)
            {
                InventoryStatus.Text=Local(
                    $"Scanning {scanned+1}/{total}: {package.Name}",
                    $"Analizando {scanned+1}/{total}: {package.Name}");
                await SoftwareDetectionService.DetectAsync(package);
                scanned++;
            }
            // The three totals come from the statuses left by detection; any other status value is
            // in none of them.
            int installed=packages.Count(p=>p.InstallStatus==SoftwareInstallStatus.Installed);
            int available=packages.Count(p=>p.InstallStatus==SoftwareInstallStatus.Available);
            int unknown=packages.Count(p=>p.InstallStatus==SoftwareInstallStatus.Unknown);
            InventoryStatus.Text=Local(
                $"Installed: {installed} | Not detected: {available} | Unknown: {unknown}",
                $"Instalados: {installed} | No detectados: {available} | Desconocidos: {unknown}");
            RefreshPackages();
        }
        catch(Exception ex)
        {
            // A failure stops the scan; packages already checked keep their new status.
            InventoryStatus.Text=ex.Message;
        }
        finally
        {
            scanningInventory=false;
            RefreshInventoryButton.IsEnabled=true;
            // Recomputes the Install button's state now that scanningInventory is false.
            UpdateSelectionCount();
        }
    }

    private void PackageSelection_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox's two-way binding has already updated IsSelected; only the counters need
        // refreshing.
        UpdateSelectionCount();
    }

    private void SelectVisible_Click(object sender, RoutedEventArgs e)
    {
        if (IsInstalling) return;
        // Only the filtered packages are selected; selections hidden by the current filter are
        // kept.
        foreach (SoftwarePackage package in visiblePackages)
            package.IsSelected = true;
        RefreshPackages();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        if (IsInstalling) return;
        // Unlike Select visible, this clears every package, including ones hidden by the filter.
        foreach (SoftwarePackage package in packages)
            package.IsSelected = false;
        RefreshPackages();
    }

    private async void PackageInfo_Click(object sender,RoutedEventArgs e)
    {
        if(IsInstalling || loadingInformation || scanningInventory)return;
        // The clicked button's DataContext is the package of the card it sits in.
        if(sender is not Button button || button.DataContext is not SoftwarePackage package)return;

        loadingInformation=true;
        button.IsEnabled=false;
        try
        {
            string content=await PackageInformationService.GetInformationAsync(package);
            var box=new TextBox
            {
                Text=content,
                IsReadOnly=true,
                TextWrapping=TextWrapping.Wrap,
                AcceptsReturn=true,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                Background=new SolidColorBrush(Color.FromRgb(13,18,28)),
                Foreground=Brushes.White,
                FontFamily=new FontFamily("Consolas"),
                FontSize=13,
                Padding=new Thickness(15)
            };

            var window=new Window
            {
                Title=Local("ZENVALOR — Package information: "+package.Name,"ZENVALOR — Información: "+package.Name),
                Width=850,
                Height=650,
                MinWidth=450,
                MinHeight=350,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,
                Content=box
            };
            Window? parent=Window.GetWindow(this);
            // The dialog is shown modally and centred on the owning window only when one exists
            // and is visible; otherwise the fetched text is not displayed.
            if(parent is not null && parent.IsVisible)
            {
                window.Owner=parent;
                window.ShowDialog();
            }
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message,
                Local("Package information error","Error de información del paquete"),
                MessageBoxButton.OK,MessageBoxImage.Warning);
        }
        finally
        {
            loadingInformation=false;
            button.IsEnabled=true;
        }
    }

    private void AppendLog(string rawMessage,string? displayMessage)
    {
        string stamp=$"[{DateTime.Now:HH:mm:ss}] ";
        // The technical buffer always receives the raw message, even when displayMessage is null.
        technicalLog.AppendLine(stamp+rawMessage);
        try
        {
            // Any exception from persistent storage is caught so logging never breaks the caller;
            // the in-memory logs still get the line.
            TechnicalLogService.Write(rawMessage);
        }
        catch
        {
            if(!logStorageWarningShown)
            {
                logStorageWarningShown=true;
                string warning=Local("Warning: Persistent log storage is unavailable.",
                    "Aviso: No se puede guardar el registro en disco.");
                standardLog.AppendLine(stamp+warning);
                technicalLog.AppendLine(stamp+warning);
                // The warning goes straight into LogBox, so it is shown whichever log mode is
                // active.
                LogBox.AppendText(stamp+warning+Environment.NewLine);
            }
        }
        if(!string.IsNullOrWhiteSpace(displayMessage))
            standardLog.AppendLine(stamp+displayMessage);

        // Only the text that belongs to the active mode is appended, so LogBox stays consistent
        // with the buffer that a mode switch would load.
        string? visible=showTechnicalLog?rawMessage:displayMessage;
        if(!string.IsNullOrWhiteSpace(visible))
        {
            LogBox.AppendText(stamp+visible+Environment.NewLine);
            LogBox.ScrollToEnd();
        }
    }

    private void Log(string message)
    {
        AppendLog(message,message);
    }

    private void ProcessInstallerMessage(string message,string packageName)
    {
        // A message that is just the package name, ignoring case and surrounding spaces, is kept
        // out of the standard log but still reaches the technical one.
        string? display=message.Trim().Equals(packageName,StringComparison.OrdinalIgnoreCase)
            ? null
            : SmartLoggerService.FormatMessage(message);
        AppendLog(message,display);
    }

    private void StandardLog_Click(object sender,RoutedEventArgs e)
    {
        showTechnicalLog=false;
        // Replaces the box contents with the whole buffer, so switching modes shows all earlier
        // lines in the chosen form.
        LogBox.Text=standardLog.ToString();
        LogBox.ScrollToEnd();
    }

    private void TechnicalLog_Click(object sender,RoutedEventArgs e)
    {
        showTechnicalLog=true;
        LogBox.Text=technicalLog.ToString();
        LogBox.ScrollToEnd();
    }

    private void CopyLog_Click(object sender,RoutedEventArgs e)
    {
        if(string.IsNullOrWhiteSpace(LogBox.Text))return;
        try{Clipboard.SetText(LogBox.Text);}
        catch(Exception ex){MessageBox.Show(ex.Message);}
    }

    private void ClearLog_Click(object sender,RoutedEventArgs e)
    {
        // Blocked during an install so the run's log cannot be cleared halfway.
        if(IsInstalling)return;
        standardLog.Clear();
        technicalLog.Clear();
        LogBox.Clear();
    }

    private async void InstallSelected_Click(object sender, RoutedEventArgs e)
    {
        using GlobalOperationManager.OperationLease? lease=GlobalOperationManager.TryAcquire("Online Installation");
        if(lease is null)
        {
            MessageBox.Show(LanguageService.CurrentLanguage=="es"
                ? "Hay otra operacion en curso."
                : "Another operation is currently running.");
            return;
        }
        if(IsInstalling || loadingInformation || scanningInventory)return;
        // Snapshot of the selection; the loop works on this list, so unchecking a package later in
        // the run does not change the batch.
        List<SoftwarePackage> selected = packages.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) return;

        string list = string.Join("\n", selected.Select(p => "• " + p.Name));
        // The dialog defaults to No, and anything other than an explicit Yes cancels.
        if (MessageBox.Show(
                Local("Install the following software?\n\n", "¿Instalar el siguiente software?\n\n") + list + Local("\n\nReview publisher licence terms. Some installers may request administrator approval.", "\n\nRevisa las licencias de los editores. Algunos instaladores pueden solicitar permisos de administrador."),
                Local("ZENVALOR — Confirm deployment", "ZENVALOR — Confirmar despliegue"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsInstalling = true;
        InstallButton.IsEnabled = false;
        SearchBox.IsEnabled = false;
        PackageList.IsEnabled = false;
        SelectVisibleButton.IsEnabled = false;
        ClearButton.IsEnabled = false;
        ClearLogButton.IsEnabled = false;
        int installed = 0, skipped = 0, failed = 0, processed = 0;
        InstalledCounter.Text = "0";
        SkippedCounter.Text = "0";
        FailedCounter.Text = "0";
        InstallProgress.Value = 0;

        Log("========================================");
        Log("ZENVALOR SOFTWARE INSTALLER PRO");
        Log(Local("Deployment started.", "Despliegue iniciado."));
        Log("========================================");

        try
        {
            foreach (SoftwarePackage package in selected)
            {
                Log(SmartLoggerService.Preparing(package.Name));
                ProgressStatus.Text = SmartLoggerService.Preparing(package.Name);

                try
                {
                    // Created on the UI thread, so Progress<T> posts each installer message back
                    // to that thread, where it can touch LogBox.
                    var progress = new Progress<string>(message =>
                        ProcessInstallerMessage(message,package.Name));
                    int exit = await InstallationService.InstallAsync(package, progress);
                    // Waiting at Background priority lets queued higher-priority work, such as
                    // pending progress callbacks, run first, so installer output is logged before
                    // the result line.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

                    switch (SmartLoggerService.Classify(exit))
                    {
                        case InstallationOutcome.Installed:
                            installed++;
                            package.IsSelected = false;
                            break;
                        case InstallationOutcome.Skipped:
                            skipped++;
                            package.IsSelected = false;
                            break;
                        default:
                            failed++;
                            break;
                    }
                    // The exit code is cast to unsigned for hex display, e.g. -1 is shown as
                    // 0xFFFFFFFF.
                    AppendLog($"{package.Name}: " + $"Exit code 0x{(uint)exit:X8}",SmartLoggerService.Result(package.Name,exit));
                }
                catch (Exception ex)
                {
                    // An exception counts as a failure for this package only; the loop carries on
                    // with the next one.
                    failed++;
                    Log("[ERROR] " + package.Name + ": " + ex.Message);
                }

                processed++;
                InstalledCounter.Text = installed.ToString();
                SkippedCounter.Text = skipped.ToString();
                FailedCounter.Text = failed.ToString();
                // Progress is the share of packages handled, e.g. 3 of 4 gives 75.
                InstallProgress.Value = processed * 100.0 / selected.Count;
                RefreshPackages();
            }
        }
        finally
        {
            IsInstalling = false;
            SearchBox.IsEnabled = true;
            PackageList.IsEnabled = true;
            SelectVisibleButton.IsEnabled = true;
            ClearButton.IsEnabled = true;
            ClearLogButton.IsEnabled = true;
            // Refreshing recomputes Install's enabled state, which is why that button is not
            // re-enabled directly here.
            RefreshPackages();
            ProgressStatus.Text = Local("Installation queue finished.", "Cola de instalación finalizada.");
            Log("----------------------------------------");
            // The summary is logged even when the loop ends early with an exception.
            Log(SmartLoggerService.Summary(installed, skipped, failed));
            Log(Local("Deployment completed.", "Despliegue finalizado."));
            Log("ZENVALOR — Developed by Jordan Sample");
        }
    }
}
