/*
 * Code-behind for the offline deployment window. It loads packages from CustomSoftwareRepository,
 * lets the user tick them, and installs the ticked ones one at a time through
 * OfflineInstallationService. The packages list feeds both the cards and the counts, and each
 * package's IsSelected holds the selection, so code that changes it calls RefreshCards, which ends
 * in UpdateSelection. During a run, SetBusy locks the controls and the busy flag blocks closing,
 * while a GlobalOperationManager lease keeps other app-wide operations out. Each result updates
 * four counters, the progress bar and a timestamped log that is also written to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views
{
    public partial class OfflineDeploymentWindow
    {
        /// <summary>
        /// True for the whole install run. UpdateSelection, the click guards and the Closing
        /// handler all read it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set the first time a disk write fails and never reset, so the on-screen warning appears
        /// once per window lifetime.
        /// </summary>
        private bool logWarningShown;

        /// <summary>
        /// Replaced by each RefreshPackages and bound as the cards' ItemsSource. An install run
        /// works on a filtered snapshot of it.
        /// </summary>
        private List<CustomSoftwarePackage>
            packages = new();

        public OfflineDeploymentWindow()
        {
            // Must run first so the named controls exist before any text or list is set.
            InitializeComponent();
            ApplyLanguage();
            RefreshPackages();
            // While busy, closing is refused with a message; otherwise the window closes normally.
            Closing += (_, e) =>
            {
                if (!busy)
                {
                    return;
                }

                e.Cancel = true;

                    MessageBox.Show(
                        Local(
                            "An installation is currently running.",
                            "Hay una instalacion en curso."));
            };
        }

        /// <summary>
        /// Returns the Spanish text only when LanguageService reports exactly "es"; any other value
        /// gives English.
        /// </summary>
        private string Local(
            string en,
            string es)
        {
            return LanguageService
                .CurrentLanguage == "es"
                    ? es
                    : en;
        }

        /// <summary>
        /// Sets the language-dependent texts; the Select all and Clear buttons keep their fixed
        /// markup text. It ends with UpdateSelection because the count and install button texts
        /// depend on the language too.
        /// </summary>
        private void ApplyLanguage()
        {
            PageTitle.Text =
                Local(
                    "Offline Deployment Manager",
                    "Gestor de despliegue sin conexion");

            Subtitle.Text =
                Local(
                    "Deploy standalone installers from local, USB and network storage.",
                    "Despliega instaladores independientes desde discos locales, USB y almacenamiento de red.");

            RefreshButton.Content =
                Local(
                    "Refresh repository",
                    "Actualizar repositorio");

            CompletedLabel.Text =
                Local(
                    "Completed",
                    "Completados");

            CancelledLabel.Text =
                Local(
                    "Cancelled",
                    "Cancelados");

            FailedLabel.Text =
                Local(
                    "Failed",
                    "Errores");

            RestartLabel.Text =
                Local(
                    "Restart",
                    "Reinicio");

            UpdateSelection();
        }

        /// <summary>
        /// Loads the packages, sorts them by Name and clears every IsSelected, so a fresh load
        /// starts with nothing ticked. An empty repository replaces the count message with a hint.
        /// On failure the list is emptied, so no earlier packages remain installable, and the
        /// message goes to both the status and the log.
        /// </summary>
        private void RefreshPackages()
        {
            try
            {
                packages =
                    CustomSoftwareRepository
                        .Load()
                        .OrderBy(p => p.Name)
                        .ToList();

                foreach (CustomSoftwarePackage package
                    in packages)
                {
                    package.IsSelected =
                        false;
                }

                RefreshCards();

                StatusText.Text =
                    Local(
                        $"Repository packages: {packages.Count}",
                        $"Paquetes del repositorio: {packages.Count}");

                if (packages.Count == 0)
                {
                    StatusText.Text =
                        Local(
                            "Your repository is empty. Add installers first.",
                            "El repositorio esta vacio. Anade instaladores primero.");
                }
            }
            catch (Exception ex)
            {
                packages.Clear();
                RefreshCards();
                StatusText.Text = ex.Message;
                Log(ex.Message);
            }
        }

        /// <summary>
        /// Assigning the same list again would not rebuild the items, so ItemsSource is cleared
        /// first. The rebuilt cards then re-read IsSelected from each package.
        /// </summary>
        private void RefreshCards()
        {
            OfflinePackageList.ItemsSource = null;
            OfflinePackageList.ItemsSource = packages;
            UpdateSelection();
        }

        /// <summary>
        /// With 2 of 5 ticked, this shows "2 of 5 selected" and "INSTALL SELECTED (2)". The button
        /// is enabled only when the count is above zero and no run is in progress.
        /// </summary>
        private void UpdateSelection()
        {
            int count =
                packages.Count(p =>
                    p.IsSelected);

            SelectionCount.Text =
                Local(
                    $"{count} of {packages.Count} selected",
                    $"{count} de {packages.Count} seleccionados");

            InstallButton.Content =
                Local(
                    $"INSTALL SELECTED ({count})",
                    $"INSTALAR SELECCIONADOS ({count})");

            InstallButton.IsEnabled =
                count > 0 &&
                !busy;
        }

        /// <summary>
        /// Locks refresh, select, clear and the card list. UpdateSelection handles the install
        /// button and reads busy, so the flag must be set before that call.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;

            RefreshButton.IsEnabled =
                !value;

            SelectAllButton.IsEnabled =
                !value;

            ClearButton.IsEnabled =
                !value;

            OfflinePackageList.IsEnabled =
                !value;

            UpdateSelection();
        }

        /// <summary>
        /// The checkbox's two-way binding has already updated IsSelected when Click fires, so only
        /// the counts need refreshing.
        /// </summary>
        private void Selection_Click(
            object sender,
            RoutedEventArgs e)
        {
            UpdateSelection();
        }

        /// <summary>
        /// Sets the flag on every package, then rebuilds the cards so the checkboxes show it.
        /// </summary>
        private void SelectAll_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (busy)
            {
                return;
            }

            foreach (CustomSoftwarePackage package
                in packages)
            {
                package.IsSelected = true;
            }

            RefreshCards();
        }

        private void Clear_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (busy)
            {
                return;
            }

            foreach (CustomSoftwarePackage package
                in packages)
            {
                package.IsSelected = false;
            }

            RefreshCards();
        }

        private void Refresh_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (!busy)
            {
                RefreshPackages();
            }
        }

        /// <summary>
        /// Appends a line stamped with local HH:mm:ss and scrolls to it, then writes the unstamped
        /// message through TechnicalLogService. A failed disk write is swallowed so logging cannot
        /// stop a run; only a one-time warning is added to the on-screen log.
        /// </summary>
        private void Log(
            string message)
        {
            DeploymentLog.AppendText(
                $"[{DateTime.Now:HH:mm:ss}] " +
                message +
                Environment.NewLine);

            DeploymentLog.ScrollToEnd();

            try
            {
                TechnicalLogService.Write(
                    message);
            }
            catch
            {
                if (!logWarningShown)
                {
                    logWarningShown = true;

                    DeploymentLog.AppendText(
                        Local(
                            "Warning: Log could not be saved to disk.",
                            "Aviso: No se pudo guardar el registro.") +
                        Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// This is an async void event handler, so each await returns to the UI thread between
        /// packages.
        /// </summary>
        private async void Install_Click(
            object sender,
            RoutedEventArgs e)
        {
            using GlobalOperationManager.OperationLease? globalOperationLease =
                GlobalOperationManager
                    .TryAcquire(
                        "Offline Installation");

            // The lease is taken before any other check. The using declaration holds it until the
            // method returns, covering the whole queue; if another operation holds it, the click
            // ends with a message.
            if (globalOperationLease is null)
            {
                MessageBox.Show(
                    LanguageService
                        .CurrentLanguage ==
                    "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");

                return;
            }

            if (busy)
            {
                return;
            }

            // Snapshot of the ticked packages. Later IsSelected changes do not alter the queue or
            // the count used for progress.
            List<CustomSoftwarePackage>
                selected =
                    packages
                        .Where(p => p.IsSelected)
                        .ToList();

            if (selected.Count == 0)
            {
                return;
            }

            string list =
                string.Join(
                    "\n\n",
                    selected.Select(p =>
                        p.Name +
                        "\n" +
                        p.InstallerPath));

            // The dialog lists each package's name and installer path. Its default answer is No,
            // so only an explicit Yes starts the run.
            if (MessageBox.Show(
                this,
                Local(
                    "Install these software packages?\n\n",
                    "Instalar estos paquetes?\n\n") +
                list +
                Local(
                    "\n\nOnly continue if you trust these installers and their publishers. Review licence terms. Installers may request administrator permissions.",
                    "\n\nContinua solo si confias en los instaladores y sus editores. Revisa las licencias. Los instaladores pueden solicitar permisos de administrador."),
                "ZENVALOR SOFTWARE INSTALLER PRO",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
                    != MessageBoxResult.Yes)
            {
                return;
            }

            // Locks the window before the counters are reset. The finally block below undoes this
            // with SetBusy(false).
            SetBusy(true);

            int completed = 0;
            int cancelled = 0;
            int failed = 0;
            int restart = 0;
            // Counts every package whose attempt ended, including the one that stops the queue.
            int processed = 0;

            CompletedCounter.Text = "0";
            CancelledCounter.Text = "0";
            FailedCounter.Text = "0";
            RestartCounter.Text = "0";
            DeploymentProgress.Value = 0;

            Log(
                "--------------------------------");

            Log(
                "ZENVALOR OFFLINE DEPLOYMENT");

            try
            {
                foreach (CustomSoftwarePackage package
                    in selected)
                {
                    StatusText.Text =
                        Local(
                            "Validating " +
                            package.Name + "...",
                            "Validando " +
                            package.Name + "...");

                    Log(StatusText.Text);

                    // Reset for each package. Only a restart or cancellation result sets it.
                    bool stopQueue = false;

                    try
                    {
                        // Created on the UI thread, so its callbacks are posted back there and can
                        // safely call Log, which touches controls.
                        Progress<string> progress =
                            new(
                                message =>
                                    Log(message));

                        OfflineInstallationResult result =
                            await OfflineInstallationService.InstallAsync(
                                package,
                                progress);

                        // Awaiting an empty Background-priority item lets progress messages
                        // already posted at normal priority run first. The installer's own log
                        // lines therefore appear before the result lines below.
                        await Dispatcher
                            .InvokeAsync(
                                () => { },
                                System
                                    .Windows
                                    .Threading
                                    .DispatcherPriority
                                    .Background);

                        // Completed and RestartRequired deselect the package, so a retry skips it,
                        // while Cancelled leaves it ticked. RestartRequired and Cancelled stop the
                        // queue after this package; any other status counts as failed and the
                        // queue continues.
                        switch (result.Status)
                        {
                            case OfflineInstallationStatus
                                .Completed:

                                completed++;
                                package
                                    .IsSelected =
                                        false;

                                break;

                            case OfflineInstallationStatus
                                .RestartRequired:

                                restart++;
                                package
                                    .IsSelected =
                                        false;

                                stopQueue =
                                    true;

                                break;

                            case OfflineInstallationStatus
                                .Cancelled:

                                cancelled++;
                                stopQueue =
                                    true;

                                break;

                            default:

                                failed++;

                                break;
                        }

                        Log(
                            package.Name +
                            ": " +
                            result.Message);

                        Log(
                            $"Duration: " +
                            $"{result.Duration.TotalSeconds:F1}s");

                        if (result.ExitCode
                            .HasValue)
                        {
                            Log(
                                "Exit code: " +
                                result.ExitCode
                                    .Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception counts as a failure, just like a failed status. The package
                        // stays selected and the loop goes on.
                        failed++;

                        Log(
                            "[ERROR] " +
                            package.Name +
                            ": " +
                            ex.Message);
                    }

                    processed++;

                    CompletedCounter.Text =
                        completed.ToString();

                    CancelledCounter.Text =
                        cancelled.ToString();

                    FailedCounter.Text =
                        failed.ToString();

                    RestartCounter.Text =
                        restart.ToString();

                    // After the second of five packages the bar is at 2 * 100.0 / 5 = 40.
                    // Multiplying by 100.0 keeps the division in floating point.
                    DeploymentProgress.Value =
                        processed * 100.0 /
                        selected.Count;

                    // Rebuilds the cards so packages deselected above show as unticked.
                    RefreshCards();

                    // Checked only after the counters and cards are updated, so the display
                    // matches the package that stopped the run.
                    if (stopQueue)
                    {
                        Log(
                            Local(
                                "Deployment queue stopped due to cancellation or restart requirement.",
                                "Cola detenida por cancelacion o necesidad de reinicio."));

                        break;
                    }
                }
            }
            finally
            {
                // Runs even if the loop throws. SetBusy(false) calls UpdateSelection, which
                // re-enables the install button when failed or cancelled packages are still
                // ticked.
                SetBusy(false);

                // With five selected and a restart required on the second, processed is 2 and
                // pending is 3. The package that stopped the queue is not counted as pending.
                int pending =
                    selected.Count -
                    processed;

                StatusText.Text =
                    Local(
                        $"Completed: {completed} | " +
                        $"Cancelled: {cancelled} | " +
                        $"Failed: {failed} | " +
                        $"Restart: {restart} | " +
                        $"Pending: {pending}",

                        $"Completados: {completed} | " +
                        $"Cancelados: {cancelled} | " +
                        $"Errores: {failed} | " +
                        $"Reinicio: {restart} | " +
                        $"Pendientes: {pending}");

                Log(
                    "--------------------------------");

                // The summary is written to the log as well as shown in the status line.
                Log(StatusText.Text);

                Log(
                    "ZENVALOR - Developed by Alex Marlow");
            }
        }
    }
}
