/*
 * Drives the updates page: a scan fills the updates list from SoftwareUpdateService, the user
 * ticks entries, and a confirmed run upgrades each ticked entry in turn while updating the
 * counters, progress bar and log. Both long operations first take a lease from
 * GlobalOperationManager and then check IsBusy. SetBusy locks the scan and selection controls
 * while work runs, and UpdateSelection recomputes the update button's label and enabled state from
 * the selection count. Visible text goes through Local so ApplyLanguage can re-render it, and Log
 * feeds both the technical log and the on-screen log box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Views;

public partial class UpdatesView : UserControl
{
    /// <summary>
    /// Set on the first failed disk write, so the "unable to save" warning appears once per view
    /// rather than before every line.
    /// </summary>
    private bool logWarningShown;
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Replaced wholesale by each scan and shrunk as upgrades succeed; the bound list is rebuilt
    /// through RefreshList after changes.
    /// </summary>
    private System.Collections.Generic.List<SoftwareUpdate> updates = new();

    public UpdatesView()
    {
        InitializeComponent();
        ApplyLanguage();
    }
    /// <summary>
    /// Spanish is chosen only when the current language is exactly "es"; any other value yields
    /// English.
    /// </summary>
    private string Local(string en, string es)
        => LanguageService.CurrentLanguage == "es" ? es : en;

    public void ApplyLanguage()
    {
        PageTitle.Text = Local(
            "Update Management Centre",
            "Centro de actualizaciones");

        Subtitle.Text = Local(
            "Discover and manage available updates for catalogue applications.",
            "Busca y gestiona las actualizaciones de las aplicaciones del catálogo.");

        AvailableLabel.Text = Local(
            "Updates available",
            "Actualizaciones disponibles");

        UpdatedLabel.Text = Local(
            "Updated successfully",
            "Actualizadas correctamente");

        FailedLabel.Text = Local(
            "Failed",
            "Errores");

        ScanButton.Content = Local(
            "Check for updates",
            "Buscar actualizaciones");

        // Called last so the update button's label follows the new language too.
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var count = updates.Count(p => p.IsSelected);

        UpdateButton.Content =
            Local(
                $"UPDATE SELECTED ({count})",
                $"ACTUALIZAR SELECCIONADOS ({count})");

        // Disabled both during work and when nothing is ticked, e.g. three updates with none
        // selected shows "(0)" and stays disabled.
        UpdateButton.IsEnabled =
            !IsBusy &&
            count > 0;
    }

    private void SetBusy(bool value)
    {
        IsBusy = value;

        ScanButton.IsEnabled = !value;
        SelectAllButton.IsEnabled = !value;
        ClearButton.IsEnabled = !value;
        UpdateList.IsEnabled = !value;

        // Re-evaluated here because the update button's enabled state depends on IsBusy, which
        // just changed.
        UpdateSelection();
    }

    private void RefreshList()
    {
        // The backing List raises no change notifications, so clearing ItemsSource first forces
        // the control to rebuild its items from the current contents.
        UpdateList.ItemsSource = null;
        UpdateList.ItemsSource = updates;
        AvailableCounter.Text = updates.Count.ToString();
        UpdateSelection();
    }

    /// <summary>
    /// The raw message goes to the technical log while the optional display text, when given, is
    /// what the user sees.
    /// </summary>
    private void Log(string message, string? displayMessage = null)
    {
        try
        {
            TechnicalLogService.Write(message);
        }
        catch
        {
            // A disk failure never stops the on-screen line below from being written.
            if (!logWarningShown)
            {
                logWarningShown = true;
                UpdateLog.AppendText(
                    Local(
                        "Warning: Unable to save log to disk.",
                        "Aviso: No se puede guardar el registro.")
                    + Environment.NewLine);
            }
        }

        UpdateLog.AppendText(
            $"[{DateTime.Now:HH:mm:ss}] " +
            (displayMessage ?? message) +
            Environment.NewLine);

        UpdateLog.ScrollToEnd();
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        using var globalOperationLease =
            GlobalOperationManager.TryAcquire("Update Scan");

        if (globalOperationLease is null)
        {
            System.Windows.MessageBox.Show(
                LanguageService.CurrentLanguage == "es"
                    ? "Hay otra operacion en curso."
                    : "Another operation is currently running.");

            return;
        }

        // Checked after taking the lease, so a busy page returns with the lease released by the
        // using.
        if (IsBusy) return;
        SetBusy(true);
        // Emptied before scanning so stale entries and counts are not shown while the scan runs.
        updates.Clear();
        RefreshList();
        UpdatedCounter.Text = "0";
        FailedCounter.Text = "0";
        UpdateProgress.Value = 0;
        StatusText.Text =
            Local(
            "Checking for software updates...",
            "Buscando actualizaciones de software...");
        Log(StatusText.Text);
        try
        {
            // The scan result replaces the field, so the list object bound before this point is no
            // longer the one shown after RefreshList.
            updates = await SoftwareUpdateService.ScanAsync();
            RefreshList();
            StatusText.Text =
                Local(
                $"Updates detected: {updates.Count}",
                $"Actualizaciones detectadas: {updates.Count}");
            Log(StatusText.Text);
        }
        catch (Exception ex)
        {
            StatusText.Text =
                Local(
                "Update scan failed. See log.",
                "Error de búsqueda. Consulta el registro.");
            // Only the exception text is logged; the status line points the user there.
            Log(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Recounts ticked entries so the button label follows each checkbox click.
    /// </summary>
    private void Selection_Click(object sender, RoutedEventArgs e) => UpdateSelection();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        foreach (var p in updates) p.IsSelected = true;
        RefreshList();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        foreach (var p in updates) p.IsSelected = false;
        RefreshList();
    }

    private async void UpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        using var globalOperationLease =
            GlobalOperationManager.TryAcquire("Software Updates");

        if (globalOperationLease is null)
        {
            System.Windows.MessageBox.Show(
                LanguageService.CurrentLanguage == "es"
                    ? "Hay otra operacion en curso."
                    : "Another operation is currently running.");

            return;
        }

        if (IsBusy) return;
        // Copied into a separate list so removing finished packages from updates does not disturb
        // the loop below.
        var selected = updates.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) return;

        var list = string.Join(
            "\n",
            selected.Select(p =>
                $"{p.Name}: " +
                $"{p.InstalledVersion} -> " +
                $"{p.AvailableVersion}"));

        // The dialog defaults to No, and any result other than Yes, including closing it, cancels
        // the run.
        if (System.Windows.MessageBox.Show(
            Local(
                "Update these applications?\n\n",
                "¿Actualizar estas aplicaciones?\n\n")
            + list
            + Local(
                "\n\nSave your work and close the affected applications. Review publisher licence terms before continuing.",
                "\n\nGuarda tu trabajo y cierra las aplicaciones afectadas. Revisa las licencias antes de continuar."),
            "ZENVALOR SOFTWARE INSTALLER PRO",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true);

        int successful = 0;
        int failed = 0;
        int processed = 0;
        UpdatedCounter.Text = "0";
        FailedCounter.Text = "0";
        UpdateProgress.Value = 0;
        Log("--------------------------------");
        Log("ZENVALOR UPDATE MANAGEMENT");

        try
        {
            foreach (var package in selected)
            {
                StatusText.Text =
                    Local(
                    "Updating " + package.Name + "...",
                    "Actualizando " + package.Name + "...");
                Log(StatusText.Text);

                try
                {
                    // Progress captures the UI synchronisation context when created here, so its
                    // callback runs on the UI thread and may touch the log box.
                    var progress =
                        new Progress<string>(message =>
                        {
                            var displayMessage =
                                SmartLoggerService.FormatMessage(message);

                            Log(
                                message,
                                displayMessage);
                        });

                    var code = await SoftwareUpdateService.UpgradeAsync(package, progress);
                    // Awaiting an empty Background-priority dispatch lets already queued progress
                    // callbacks run first, so their lines land before the success or error line.
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                    if (code == 0)
                    {
                        successful++;
                        updates.Remove(package);
                        Log(Local("[SUCCESS] " + package.Name + " updated.","[CORRECTO] " + package.Name + " actualizado."));
                    }
                    else
                    {
                        failed++;
                        // A nonzero code is shown as eight hex digits, e.g. -1 becomes 0xFFFFFFFF.
                        Log($"[ERROR] {package.Name}: " + $"0x{(uint)code:X8}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a failure for this package only; the loop moves on to
                    // the next.
                    failed++;
                    Log("[ERROR] " + package.Name + ": " + ex.Message);
                }

                processed++;
                UpdatedCounter.Text = successful.ToString();
                FailedCounter.Text = failed.ToString();
                // Percentage of the ticked packages handled so far, e.g. 2 of 3 gives about 66.7.
                UpdateProgress.Value = processed * 100.0 / selected.Count;
                RefreshList();
            }
        }
        finally
        {
            // Runs even if the loop exits early, so the controls are always unlocked and the
            // summary is always logged.
            SetBusy(false);
            StatusText.Text =
                Local(
                $"Update queue finished. Updated: {successful} | Failed: {failed}",
                $"Cola finalizada. Actualizadas: {successful} | Errores: {failed}");
            Log(StatusText.Text);
            Log("ZENVALOR - Developed by Cytania");
        }
    }
}
