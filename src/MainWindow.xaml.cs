/*
 * Runs the main window: it switches between the dashboard, a category panel and three embedded
 * views (catalogue, repository, updates), and opens the toolkit's tools as modal child windows.
 * Busy state is combined from GlobalOperationManager and the embedded views' own flags. It blocks
 * navigation and closing, and it blocks opening some tools. Choosing a language updates
 * LanguageService, saves it to settings, and reapplies text to the three views. The
 * preferencesInitialized flag is set last in the constructor, so a selection change raised during
 * construction is not saved.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;
using ValsaNex.Views;

namespace ValsaNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The highlighted navigation button. Its Background and Foreground are local values that
        /// are cleared when another button is activated.
        /// </summary>
        private Button? activeButton;
        /// <summary>
        /// False while the constructor runs, so the SelectionChanged raised by setting
        /// SelectedIndex below returns before it saves anything.
        /// </summary>
        private bool preferencesInitialized;

        public MainWindow()
        {
            InitializeComponent();
            // "es" selects the second item and any other language selects the first. The handler
            // this triggers stops early because preferencesInitialized is still false.
            LanguageSelector.SelectedIndex =
                LanguageService.CurrentLanguage == "es"
                    ? 1
                    : 0;
            ActivateButton(DashboardButton);

            CustomRepository?.ApplyLanguage();
            SoftwareCatalogue?.ApplyLanguage();
            UpdatesCentre?.ApplyLanguage();

            try
            {
                // If loading fails, the window keeps its default state and only the exception type
                // name is traced.
                ApplicationSettings settings = ApplicationSettingsService.Load();

                if (settings.StartMaximized)
                {
                    WindowState = WindowState.Maximized;
                }
            }
            catch (System.Exception exception)
            {
                System.Diagnostics.Trace.TraceWarning(exception.GetType().Name);
            }

            preferencesInitialized = true;

            // Closing is cancelled, with a message, while OperationRunning reports work in
            // progress.
            Closing += (_, e) =>
            {
                if (OperationRunning())
                {
                    e.Cancel = true;

                    MessageBox.Show(
                        LanguageService.CurrentLanguage == "es"
                            ? "Hay una operación en curso."
                            : "An operation is currently running.");
                }
            };
        }

        private void OpenDriverManagement_Click(object sender, RoutedEventArgs e)
        {
            // Only the global flag is checked here, not the embedded views. If window creation or
            // ShowDialog throws, the exception message is shown instead.
            if (GlobalOperationManager.IsBusy)
            {
                MessageBox.Show(
                    this,
                    LanguageService.CurrentLanguage == "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");
                return;
            }

            try
            {
                DriverManagementWindow window = new DriverManagementWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private void OpenHardwareDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the driver window, this also checks the embedded views. It returns without a
            // message and does not catch exceptions.
            if (OperationRunning() || GlobalOperationManager.IsBusy)
            {
                return;
            }

            HardwareDiagnosticsWindow window = new HardwareDiagnosticsWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }

        private void OpenOperationHistory_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently while a global operation runs; the embedded views are not checked.
            if (GlobalOperationManager.IsBusy)
            {
                return;
            }

            try
            {
                OperationHistoryWindow window = new OperationHistoryWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private void OpenMicrosoft365Deployment_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same pattern as driver management: a busy message on a global operation,
            // and any exception shown as a message box.
            if (GlobalOperationManager.IsBusy)
            {
                MessageBox.Show(
                    this,
                    LanguageService.CurrentLanguage == "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");
                return;
            }

            try
            {
                Microsoft365DeploymentWindow window = new Microsoft365DeploymentWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private void OpenNetworkDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            if (OperationRunning() || GlobalOperationManager.IsBusy)
            {
                return;
            }

            NetworkDiagnosticsWindow window = new NetworkDiagnosticsWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }

        private void OpenQuickFixCentre_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalOperationManager.IsBusy)
            {
                MessageBox.Show(
                    this,
                    LanguageService.CurrentLanguage == "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");
                return;
            }

            try
            {
                QuickFixCentreWindow window = new QuickFixCentreWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private void OpenApplicationSettings_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently while a global operation runs; the embedded views are not checked.
            if (GlobalOperationManager.IsBusy)
            {
                return;
            }

            try
            {
                ApplicationSettingsWindow window = new ApplicationSettingsWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        /// <summary>
        /// Shared by the recovery, backup and disk buttons, which differ only in the mode string
        /// passed to StorageToolsWindow. Opening is refused silently while any operation runs.
        /// </summary>
        private void OpenStorageCentre(string mode)
        {
            if (OperationRunning() || GlobalOperationManager.IsBusy)
            {
                return;
            }

            StorageToolsWindow window = new StorageToolsWindow(mode)
            {
                Owner = this
            };

            window.ShowDialog();
        }

        private void OpenDataRecoveryCentre_Click(
            object sender,
            RoutedEventArgs e)
        {
            OpenStorageCentre("Recovery");
        }

        private void OpenBackupCloningCentre_Click(
            object sender,
            RoutedEventArgs e)
        {
            OpenStorageCentre("Backup");
        }

        private void OpenDiskManagementCentre_Click(
            object sender,
            RoutedEventArgs e)
        {
            OpenStorageCentre("Disk");
        }

        private void OpenTechnicianToolbox_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same guard as driver management: a busy message on a global operation, and
            // any exception shown as a message box.
            if (GlobalOperationManager.IsBusy)
            {
                MessageBox.Show(
                    this,
                    LanguageService.CurrentLanguage == "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");
                return;
            }

            try
            {
                TechnicianToolboxWindow window = new TechnicianToolboxWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private void OpenProfessionalUninstaller_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalOperationManager.IsBusy)
            {
                MessageBox.Show(
                    this,
                    LanguageService.CurrentLanguage == "es"
                        ? "Hay otra operacion en curso."
                        : "Another operation is currently running.");
                return;
            }

            try
            {
                ProfessionalUninstallerWindow window = new ProfessionalUninstallerWindow
                {
                    Owner = this
                };

                window.ShowDialog();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(this, exception.Message);
            }
        }

        private bool OperationRunning()
        {
            // The global manager is checked first; then each embedded view's own flag is checked,
            // and the first true value ends the check.
            if (GlobalOperationManager.IsBusy)
            {
                return true;
            }

            return SoftwareCatalogue.IsInstalling
                || CustomRepository.IsBusy
                || UpdatesCentre.IsBusy;
        }

        private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item's Tag carries the language code. Items without a string Tag are
            // ignored.
            if (sender is ComboBox selector
                && selector.SelectedItem is ComboBoxItem selectedItem
                && selectedItem.Tag is string languageCode)
            {
                if (!preferencesInitialized)
                {
                    return;
                }

                // The language changes for this session even if saving fails below.
                LanguageService.SetLanguage(languageCode);

                try
                {
                    ApplicationSettings settings = ApplicationSettingsService.Load();
                    // Stores CurrentLanguage rather than languageCode, so whatever SetLanguage
                    // settled on is the value saved. Loading the settings first keeps the other
                    // preferences unchanged.
                    settings.Language = LanguageService.CurrentLanguage;
                    ApplicationSettingsService.Save(settings);
                }
                catch (System.Exception exception)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "Language preference save failed: " +
                        exception.GetType().Name);

                    MessageBox.Show(
                        this,
                        LanguageService.CurrentLanguage == "es"
                            ? "No se pudo guardar la preferencia de idioma."
                            : "Unable to save the language preference.");
                }
                // The views are refreshed whether or not the save succeeded.
                CustomRepository?.ApplyLanguage();
                SoftwareCatalogue?.ApplyLanguage();
                UpdatesCentre?.ApplyLanguage();
            }
        }

        private void ActivateButton(Button button)
        {
            if (activeButton is not null)
            {
                // Clearing the local values lets the previous button return to its style or
                // default colours.
                activeButton.ClearValue(BackgroundProperty);
                activeButton.ClearValue(ForegroundProperty);
            }

            activeButton = button;

            // New brushes are created on every call.
            activeButton.Background = new SolidColorBrush(
                Color.FromRgb(41, 53, 72));

            activeButton.Foreground = new SolidColorBrush(
                Color.FromRgb(229, 188, 102));
        }

        private void Navigation_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while any operation runs, so the visible view cannot change during an
            // operation.
            if (OperationRunning())
            {
                return;
            }

            if (sender is not Button button)
            {
                return;
            }

            if (button.Tag is not string category)
            {
                return;
            }

            ActivateButton(button);

            // All five areas are collapsed first, so only the one chosen by the switch is visible
            // afterwards.
            DashboardPanel.Visibility = Visibility.Collapsed;
            CategoryPanel.Visibility = Visibility.Collapsed;
            SoftwareCatalogue.Visibility = Visibility.Collapsed;
            CustomRepository.Visibility = Visibility.Collapsed;
            UpdatesCentre.Visibility = Visibility.Collapsed;

            switch (category)
            {
                case "Dashboard":
                    DashboardPanel.Visibility = Visibility.Visible;
                    break;

                case "Repository":
                    CustomRepository.ApplyLanguage();
                    // The repository view is refreshed every time it is shown.
                    CustomRepository.RefreshRepository();
                    CustomRepository.Visibility = Visibility.Visible;
                    break;

                case "Updates":
                    UpdatesCentre.ApplyLanguage();
                    UpdatesCentre.Visibility = Visibility.Visible;
                    break;

                // Handles "Software" and any tag that equals the Category of at least one package.
                // The when-guard is tested only after the constant cases fail, and it queries
                // GetPackages on each click.
                case "Software":
                case var _ when SoftwareRepository
                    .GetPackages()
                    .Any(p => p.Category == category):
                    SoftwareCatalogue.LoadCategory(category);
                    SoftwareCatalogue.Visibility = Visibility.Visible;
                    break;

                // For any other tag, the title is a dynamic resource reference whose key is the
                // tag itself, so it follows later changes to that resource.
                default:
                    CategoryPanel.Visibility = Visibility.Visible;
                    CategoryTitle.SetResourceReference(TextBlock.TextProperty, category);
                    break;
            }
        }
    }
}
