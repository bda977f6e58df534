/*
 * Manages two lists: an available list, replaced wholesale by the online catalogue, the offline
 * repository or an update scan, and a queue of tasks built from it or from a saved profile. Adding
 * to the queue skips any task whose key matches one already queued. Start confirms the pending
 * tasks, passes those same objects to UnifiedDeploymentService with progress reporters that
 * refresh the view, and then shows the summary. The busy flag, set only through SetBusy, gates
 * every handler and blocks closing. A cancellation source exists only while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views;

public partial class DeploymentCentreWindow : Window
{
    /// <summary>
    /// Reassigned by each source button rather than edited in place; RefreshAvailable must be
    /// called afterwards for the list box to show it.
    /// </summary>
    private System.Collections.Generic.List<DeploymentTask> available = [];
    /// <summary>
    /// The start handler passes these same objects to the deployment run, so the statuses the run
    /// sets on them show up in the queue list after each refresh.
    /// </summary>
    private readonly System.Collections.Generic.List<DeploymentTask> queue = [];
    /// <summary>
    /// Non-null only inside Start_Click's run, so a cancel request outside a run does nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? cancellation;
    private bool busy;

    public DeploymentCentreWindow()
    {
        InitializeComponent();
        ApplyLanguage();
        LoadOnlinePackages();
        RefreshQueue();
        // Refuses to close while an operation is in progress, so a scan or deployment is never
        // left running without its window.
        Closing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, Local("An operation is currently running.", "Hay una operacion en curso."));
            }
        };
    }

    /// <summary>
    /// Any language value other than "es" falls back to English.
    /// </summary>
    private string Local(string en, string es)
        => LanguageService.CurrentLanguage == "es" ? es : en;

    private void ApplyLanguage()
    {
        PageTitle.Text = Local("Unified Deployment Centre", "Centro de despliegue unificado");
        Subtitle.Text = Local("Combine online installations, offline installers and updates in one queue.", "Combina instalaciones en linea, instaladores locales y actualizaciones.");
        OnlineButton.Content = Local("Online software", "Software en linea");
        OfflineButton.Content = Local("Offline software", "Software sin conexion");
        UpdatesButton.Content = Local("Check updates", "Buscar actualizaciones");
        AddButton.Content = Local("Add to queue", "Anadir a la cola");
        RemoveButton.Content = Local("Remove selected", "Eliminar seleccionados");
        ClearButton.Content = Local("Clear queue", "Vaciar cola");
        CancelButton.Content = Local("Stop after current task", "Detener tras la tarea actual");
        AvailableLabel.Text = Local("Available packages", "Paquetes disponibles");
        QueueLabel.Text = Local("Deployment queue", "Cola de despliegue");
    }

    private void LoadOnlinePackages()
    {
        // Builds one online task per catalogue package, sorted by name.
        available = SoftwareRepository.GetPackages().Select(p => new DeploymentTask { Name = p.Name, Type = DeploymentType.OnlineInstallation, OnlinePackage = p }).OrderBy(p => p.Name).ToList();
        RefreshAvailable();
    }

    private void RefreshAvailable()
    {
        // Setting null first makes the ListBox read the list again, because a plain List raises no
        // change notifications.
        AvailableList.ItemsSource = null;
        AvailableList.ItemsSource = available;
    }

    private void RefreshQueue()
    {
        QueueList.ItemsSource = null;
        QueueList.ItemsSource = queue;
        var pending = queue.Count(p => p.Status == DeploymentStatus.Pending);
        QueueCount.Text = Local($"Total: {queue.Count} | Pending: {pending}", $"Total: {queue.Count} | Pendientes: {pending}");
        StartButton.Content = Local($"START DEPLOYMENT ({pending})", $"INICIAR DESPLIEGUE ({pending})");
        // Start stays enabled only when idle and at least one task is still Pending.
        StartButton.IsEnabled = !busy && pending > 0;
    }

    /// <summary>
    /// Online installs and updates share the "winget:" prefix, so an online install and an update
    /// of package "X" both produce "winget:X" and count as duplicates of each other.
    /// </summary>
    private string GetKey(DeploymentTask task) => task.Type switch
    {
        DeploymentType.OnlineInstallation => "winget:" + task.OnlinePackage?.PackageId,
        DeploymentType.OfflineInstallation => "offline:" + task.OfflinePackage?.Id,
        DeploymentType.SoftwareUpdate => "winget:" + task.UpdatePackage?.PackageId,
        _ => task.Id
    };

    /// <summary>
    /// Gives each queued copy its own new Id and a Pending status, so queue entries never share
    /// objects with the available list; Detail is not copied.
    /// </summary>
    private DeploymentTask CopyTask(DeploymentTask task) => new()
    {
        Name = task.Name,
        Type = task.Type,
        OnlinePackage = task.OnlinePackage,
        OfflinePackage = task.OfflinePackage,
        UpdatePackage = task.UpdatePackage,
        Status = DeploymentStatus.Pending
    };

    private void Log(string message)
    {
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// The cancel button is enabled only when busy and allowCancellation is set, so an update scan,
    /// which passes no flag, cannot be stopped; the closing RefreshQueue re-evaluates Start against
    /// the new busy value.
    /// </summary>
    private void SetBusy(bool value, bool allowCancellation = false)
    {
        busy = value;
        OnlineButton.IsEnabled = !value;
        OfflineButton.IsEnabled = !value;
        UpdatesButton.IsEnabled = !value;
        AddButton.IsEnabled = !value;
        RemoveButton.IsEnabled = !value;
        ClearButton.IsEnabled = !value;
        AvailableList.IsEnabled = !value;
        QueueList.IsEnabled = !value;
        CancelButton.IsEnabled = value && allowCancellation;
        RefreshQueue();
    }

    private void Online_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        LoadOnlinePackages();
    }

    private void Offline_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            // If loading throws, the error is logged and the previous available list stays in
            // place.
            available = CustomSoftwareRepository.Load().Select(p => new DeploymentTask { Name = p.Name, Type = DeploymentType.OfflineInstallation, OfflinePackage = p }).OrderBy(p => p.Name).ToList();
            RefreshAvailable();
        }
        catch (Exception ex) { Log(ex.Message); }
    }

    private async void Updates_Click(object sender, RoutedEventArgs e)
    {
        // The lease is disposed when the method ends after the await, so it is held for the whole
        // scan; the early busy return releases it at once.
        using var operationLease = GlobalOperationManager.TryAcquire("Unified Update Scan");
        if (operationLease == null)
        {
            MessageBox.Show(
                LanguageService.CurrentLanguage == "es"
                    ? "Hay otra operacion en curso."
                    : "Another operation is currently running.");
            return;
        }

        if (busy) return;
        SetBusy(true);
        StatusText.Text = Local("Checking available updates...", "Buscando actualizaciones...");
        try
        {
            var updates = await SoftwareUpdateService.ScanAsync();
            // Unlike the other sources, update results keep the scan order and are not sorted.
            available = updates.Select(p => new DeploymentTask { Name = p.Name, Type = DeploymentType.SoftwareUpdate, UpdatePackage = p }).ToList();
            RefreshAvailable();
            StatusText.Text = Local($"Updates detected: {available.Count}", $"Actualizaciones detectadas: {available.Count}");
        }
        catch (Exception ex) { StatusText.Text = Local("Update scan failed.", "Error de busqueda."); Log(ex.Message); }
        finally { SetBusy(false); }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // The selection is copied first, and because the queue grows inside the loop, two selected
        // items with the same key also skip the second one as a duplicate.
        foreach (var task in AvailableList.SelectedItems.Cast<DeploymentTask>().ToList())
        {
            if (queue.Any(p => string.Equals(GetKey(p), GetKey(task), StringComparison.OrdinalIgnoreCase))) { Log("[DUPLICATE] " + task.Name); continue; }
            queue.Add(CopyTask(task));
        }
        RefreshQueue();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        foreach (var task in QueueList.SelectedItems.Cast<DeploymentTask>().ToList()) queue.Remove(task);
        RefreshQueue();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        queue.Clear();
        // Resets the bar so a stale percentage from the last run does not stay on screen.
        DeploymentProgress.Value = 0;
        RefreshQueue();
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        using var operationLease = GlobalOperationManager.TryAcquire("Unified Deployment");
        if (operationLease == null)
        {
            MessageBox.Show(
                LanguageService.CurrentLanguage == "es"
                    ? "Hay otra operacion en curso."
                    : "Another operation is currently running.");
            return;
        }

        // Also refuses if the deployment service reports a run already in progress.
        if (busy || UnifiedDeploymentService.IsRunning) return;
        // Only Pending tasks run; tasks that finished or failed stay listed but are not run again.
        var pending = queue.Where(p => p.Status == DeploymentStatus.Pending).ToList();
        if (pending.Count == 0) return;
        // Shows the installer path for offline tasks and the package id for the other kinds, or
        // nothing if none is set.
        var preview = string.Join("\n\n", pending.Select(p => $"{p.Name} | {p.Type}\n{p.OfflinePackage?.InstallerPath ?? p.OnlinePackage?.PackageId ?? p.UpdatePackage?.PackageId ?? ""}"));
        // No is the default button, and any answer other than Yes returns before the window
        // becomes busy.
        if (MessageBox.Show(this, Local("Start the following deployment?\n\n", "Iniciar el siguiente despliegue?\n\n") + preview + Local("\n\nReview publishers and licence terms. Installers may request administrator permissions.", "\n\nRevisa los editores y las licencias. Los instaladores pueden solicitar permisos de administrador."), "ZENVALOR SOFTWARE INSTALLER PRO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        cancellation = new();
        DeploymentProgress.Value = 0;
        SetBusy(true, true);
        try
        {
            // Progress instances created on the UI thread post their callbacks back to it, so
            // these handlers may update controls directly.
            var status = new Progress<string>(message =>
            {
                Log(message);
                StatusText.Text = message;
            });
            var progress = new Progress<double>(value =>
            {
                DeploymentProgress.Value = value;
                // Refreshing on each report updates the statuses and the pending count during the
                // run.
                RefreshQueue();
            });
            var summary = await UnifiedDeploymentService.ExecuteAsync(pending, status, progress, cancellation.Token);
            // Waiting for an empty call at Background priority lets progress callbacks that are
            // already queued at a higher priority run first, so a late status report cannot
            // overwrite the summary below.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            StatusText.Text = Local($"Completed: {summary.Completed} | Failed: {summary.Failed} | Blocked: {summary.Blocked} | Cancelled: {summary.Cancelled} | Restart: {summary.RestartRequired} | Pending: {summary.Pending}", $"Completados: {summary.Completed} | Errores: {summary.Failed} | Bloqueados: {summary.Blocked} | Cancelados: {summary.Cancelled} | Reinicio: {summary.RestartRequired} | Pendientes: {summary.Pending}");
            Log(StatusText.Text);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; Log("[ERROR] " + ex.Message); }
        finally
        {
            // Clearing the field makes a later cancel click do nothing.
            cancellation?.Dispose();
            cancellation = null;
            SetBusy(false);
        }
    }

    private void Profiles_Click(object sender, RoutedEventArgs e)
    {
        // Also blocked while the global operation manager reports another operation, even one
        // started elsewhere.
        if (busy || GlobalOperationManager.IsBusy) return;

        try
        {
            var window = new ProfileManagerWindow(queue)
            {
                Owner = this
            };

            // A cancelled dialog or a missing selection leaves the queue untouched.
            if (window.ShowDialog() != true || window.SelectedProfile == null)
                return;

            var profile = window.SelectedProfile;

            var tasks = new List<DeploymentTask>();
            var missing = new List<string>();

            var onlinePackages = SoftwareRepository.GetPackages();
            var offlinePackages = CustomSoftwareRepository.Load();

            foreach (var id in profile.OnlinePackageIds)
            {
                // Ids are matched ignoring case; an id not found is recorded as missing rather
                // than raising an error, so a profile of three ids with one unknown yields two
                // tasks and one missing.
                var package = onlinePackages.FirstOrDefault(p => string.Equals(p.PackageId, id, StringComparison.OrdinalIgnoreCase));
                if (package == null)
                {
                    missing.Add(id);
                    continue;
                }

                tasks.Add(new DeploymentTask
                {
                    Name = package.Name,
                    Type = DeploymentType.OnlineInstallation,
                    OnlinePackage = package
                });
            }

            foreach (var id in profile.OfflinePackageIds)
            {
                var package = offlinePackages.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
                if (package == null)
                {
                    missing.Add(id);
                    continue;
                }

                tasks.Add(new DeploymentTask
                {
                    Name = package.Name,
                    Type = DeploymentType.OfflineInstallation,
                    OfflinePackage = package
                });
            }

            // Tasks are added as they are, without CopyTask, since they were just created; an id
            // repeated within the profile counts as a duplicate the second time because the first
            // copy is already queued.
            int added = 0,
                duplicates = 0;

            foreach (var task in tasks)
            {
                if (queue.Any(p => string.Equals(GetKey(p), GetKey(task), StringComparison.OrdinalIgnoreCase)))
                {
                    duplicates++;
                    continue;
                }

                queue.Add(task);
                added++;
            }

            foreach (var id in missing)
                Log("[UNAVAILABLE] " + id);

            RefreshQueue();

            StatusText.Text = Local(
                $"Profile loaded: {profile.Name} | Added: {added} | Duplicates: {duplicates} | Missing: {missing.Count}",
                $"Perfil cargado: {profile.Name} | Agregados: {added} | Duplicados: {duplicates} | No disponibles: {missing.Count}");

            Log(StatusText.Text);
        }
        catch (Exception ex)
        {
            Log("[ERROR] " + ex.Message);
            MessageBox.Show(this, ex.Message);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // This only signals the token, and the run decides when to stop; disabling the button
        // prevents repeated requests.
        cancellation?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = Local("Queue will stop after the current task.", "La cola se detendra tras la tarea actual.");
    }
}
