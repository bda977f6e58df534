/*
 * Builds a window entirely in code for keeping a list of saved network share locations, with a
 * header, a list of saved repositories sorted by name, two text boxes, a row of action buttons and
 * a status line. Choosing a list entry copies its name and path into the boxes. Add sends the box
 * contents to NetworkRepositoryStore, while Test, Browse, Import and Remove act on the selected
 * entry. The busy flag is set only around the connection test; it disables the inputs and blocks
 * closing, and the test also holds a GlobalOperationManager lease. Errors from the actions are
 * shown as text in the status line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views
{
    public class NetworkRepositoryWindow : Window
    {
        /// <summary>
        /// True while a connection test runs. SetBusy keeps it in step with the enabled state of
        /// the inputs, and the Closing handler reads it to refuse closing.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The converter result is cast without a null check, so only colour strings the converter
        /// accepts belong here.
        /// </summary>
        private static Brush BrushFrom(string color)
        {
            return (Brush)new BrushConverter()
                .ConvertFromString(color)!;
        }

        /// <summary>
        /// Returns the Spanish text only when LanguageService reports exactly "es"; any other value
        /// gives the English text. The choice is made at call time, so labels built in the
        /// constructor keep the language in force when the window was created.
        /// </summary>
        private string Local(
            string en,
            string es)
        {
            return LanguageService.CurrentLanguage == "es"
                ? es
                : en;
        }

        /// <summary>
        /// Its ItemsSource is replaced wholesale by RefreshRepositories, and its selection drives
        /// Test, Browse, Import and Remove.
        /// </summary>
        private readonly ListBox repositoryList =
            new ListBox();

        /// <summary>
        /// Holds the name sent by Add. Selecting a list entry overwrites it, and a successful Add
        /// or Remove clears it.
        /// </summary>
        private readonly TextBox nameBox =
            new TextBox();

        /// <summary>
        /// Holds the UNC path sent by Add, and follows the same overwrite and clear rules as the
        /// name box.
        /// </summary>
        private readonly TextBox pathBox =
            new TextBox();

        private readonly TextBlock statusText =
            new TextBlock();

        /// <summary>
        /// Every button made by AddButton is added here, so SetBusy can disable all actions at once
        /// through this one panel.
        /// </summary>
        private readonly WrapPanel actions =
            new WrapPanel();

        public NetworkRepositoryWindow()
        {
            Title = "ZENVALOR - NAS Management Centre";
            Width = 1000;
            Height = 720;
            MinWidth = 650;
            MinHeight = 550;
            Background =
                BrushFrom("#111722");
            Foreground = Brushes.White;
            FontFamily =
                new FontFamily("Segoe UI");
            WindowStartupLocation =
                WindowStartupLocation
                    .CenterOwner;

            // The header is docked to the top and the controls to the bottom before the list is
            // added. The list, added last, therefore fills the remaining middle space.
            DockPanel root =
                new DockPanel
                {
                    Margin =
                        new Thickness(24)
                };

            StackPanel header =
                new StackPanel();

            header.Children.Add(
                new TextBlock
                {
                    Text = "ZENVALOR",
                    FontSize = 28,
                    FontWeight =
                        FontWeights.Bold,
                    Foreground =
                        BrushFrom(
                            "#E5BC66")
                });

            header.Children.Add(
                new TextBlock
                {
                    Text =
                        "SOFTWARE INSTALLER PRO",
                    Foreground =
                        BrushFrom(
                            "#AAB5C5")
                });

            header.Children.Add(
                new TextBlock
                {
                    Text =
                        Local(
                            "Developed by Alex Marlow",
                            "Desarrollado por Alex Marlow"),
                    Foreground =
                        BrushFrom(
                            "#E5BC66")
                });

            header.Children.Add(
                new TextBlock
                {
                    Text =
                        Local(
                            "NAS Management Centre",
                            "Centro de gestion NAS"),
                    FontSize = 25,
                    FontWeight =
                        FontWeights.SemiBold,
                    Margin =
                        new Thickness(
                            0,
                            20,
                            0,
                            8)
                });

            header.Children.Add(
                new TextBlock
                {
                    Text =
                        Local(
                            "Manage trusted network software repositories.",
                            "Gestiona repositorios de software de red de confianza."),
                    Foreground =
                        BrushFrom(
                            "#AAB5C5"),
                    TextWrapping =
                        TextWrapping.Wrap
                });

            DockPanel.SetDock(
                header,
                Dock.Top);

            root.Children.Add(header);

            StackPanel controls =
                new StackPanel
                {
                    Margin =
                        new Thickness(
                            0,
                            15,
                            0,
                            0)
                };

            controls.Children.Add(
                new TextBlock
                {
                    Text =
                        Local(
                            "Repository name",
                            "Nombre del repositorio"),
                    Foreground =
                        BrushFrom(
                            "#E5BC66")
                });

            ConfigureTextBox(nameBox);
            controls.Children.Add(nameBox);

            controls.Children.Add(
                new TextBlock
                {
                    Text =
                        Local(
                            "Network path (UNC)",
                            "Ruta de red (UNC)"),
                    Foreground =
                        BrushFrom(
                            "#E5BC66")
                });

            ConfigureTextBox(pathBox);
            controls.Children.Add(pathBox);

            controls.Children.Add(actions);

            // Buttons appear in the order they are added. The third argument gives Add and Import
            // the highlighted style.
            AddButton(
                Local(
                    "Add repository",
                    "Anadir repositorio"),
                Add_Click,
                true);

            AddButton(
                Local(
                    "Test connection",
                    "Probar conexion"),
                Test_Click);

            AddButton(
                Local(
                    "Browse files",
                    "Explorar archivos"),
                Browse_Click);

            AddButton(
                Local(
                    "Import software",
                    "Importar software"),
                Import_Click,
                true);

            AddButton(
                Local(
                    "Remove",
                    "Eliminar"),
                Delete_Click);

            AddButton(
                Local(
                    "Refresh",
                    "Actualizar"),
                Refresh_Click);

            statusText.Foreground =
                BrushFrom("#E5BC66");

            statusText.TextWrapping =
                TextWrapping.Wrap;

            statusText.Margin =
                new Thickness(
                    0,
                    12,
                    0,
                    0);

            controls.Children.Add(
                statusText);

            DockPanel.SetDock(
                controls,
                Dock.Bottom);

            root.Children.Add(controls);

            repositoryList.Background =
                BrushFrom("#202C3E");

            repositoryList.Foreground =
                Brushes.White;

            repositoryList.BorderBrush =
                BrushFrom("#35445B");

            repositoryList.FontSize = 14;
            repositoryList.Margin =
                new Thickness(
                    0,
                    16,
                    0,
                    0);

            // Each entry shows the repository's DisplayName property rather than the Name typed
            // into the box.
            repositoryList.DisplayMemberPath =
                "DisplayName";

            // Copies the chosen entry into the boxes, so Add would send those values as a new
            // NetworkRepository. The pattern check also skips the null selection raised when
            // ItemsSource is replaced.
            repositoryList
                .SelectionChanged += (
                    _,
                    _) =>
            {
                if (repositoryList
                    .SelectedItem
                        is not
                    NetworkRepository r)
                {
                    return;
                }

                nameBox.Text =
                    r.Name;

                pathBox.Text =
                    r.NetworkPath;
            };

            root.Children.Add(
                repositoryList);

            Content = root;
            // Refusing to close while busy keeps the controls alive until the awaited test
            // finishes and its finally block re-enables them.
            Closing += (
                _,
                e) =>
            {
                if (busy)
                {
                    e.Cancel = true;
                }
            };

            RefreshRepositories();
        }

        private void ConfigureTextBox(
            TextBox box)
        {
            box.Background =
                BrushFrom("#202C3E");

            box.Foreground =
                Brushes.White;

            box.CaretBrush =
                Brushes.White;

            box.BorderBrush =
                BrushFrom("#35445B");

            box.Padding =
                new Thickness(10);

            box.Margin =
                new Thickness(
                    0,
                    5,
                    0,
                    10);
        }

        /// <summary>
        /// The button is attached to the actions panel, so its position follows the call order and
        /// its enabled state follows the panel.
        /// </summary>
        private void AddButton(
            string text,
            RoutedEventHandler handler,
            bool gold = false)
        {
            Button button =
                new Button
                {
                    Content = text,
                    Background =
                        BrushFrom(
                            gold
                                ? "#E5BC66"
                                : "#293548"),
                    Foreground =
                        gold
                            ? BrushFrom(
                                "#111722")
                            : Brushes.White,
                    Padding =
                        new Thickness(
                            14,
                            10,
                            14,
                            10),
                    Margin =
                        new Thickness(
                            0,
                            5,
                            8,
                            5),
                    BorderThickness =
                        new Thickness(0)
                };

            button.Click += handler;
            actions.Children.Add(button);
        }

        /// <summary>
        /// Null when nothing is selected; each selection-based handler checks this first and
        /// returns quietly.
        /// </summary>
        private NetworkRepository? Selected =>
            repositoryList.SelectedItem
                as NetworkRepository;

        /// <summary>
        /// Reloads from the store on every call, sorts by Name and assigns a fresh list, so the
        /// previous selection is lost. With three saved entries the status reads "Saved
        /// repositories: 3". If loading fails, the old items stay in the list and only the
        /// exception message is shown.
        /// </summary>
        private void RefreshRepositories()
        {
            try
            {
                List<NetworkRepository> list =
                    NetworkRepositoryStore
                        .Load()
                        .OrderBy(r =>
                            r.Name)
                        .ToList();

                repositoryList.ItemsSource =
                    list;

                statusText.Text =
                    Local(
                        $"Saved repositories: {list.Count}",
                        $"Repositorios guardados: {list.Count}");
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Updates the flag and all inputs together. It is called with true before the awaited test
        /// and with false in that method's finally block, so an exception cannot leave the window
        /// disabled.
        /// </summary>
        private void SetBusy(
            bool value)
        {
            busy = value;
            actions.IsEnabled = !value;
            repositoryList.IsEnabled =
                !value;

            nameBox.IsEnabled = !value;
            pathBox.IsEnabled = !value;
        }

        /// <summary>
        /// Sends the box contents as typed, with no trimming or checks here. If the store rejects
        /// them, its exception message goes to the status line and the boxes keep their text for
        /// correction.
        /// </summary>
        private void Add_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                NetworkRepositoryStore.Add(
                    new NetworkRepository
                    {
                        Name = nameBox.Text,
                        NetworkPath =
                            pathBox.Text
                    });

                // Refreshing resets the selection without touching the boxes, so they are cleared
                // explicitly after the list already shows the new entry.
                RefreshRepositories();
                nameBox.Clear();
                pathBox.Clear();

                statusText.Text =
                    Local(
                        "Network repository saved.",
                        "Repositorio de red guardado.");
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// This is an async void event handler; the awaited work sits inside try, so its exceptions
        /// reach the status line instead of the dispatcher.
        /// </summary>
        private async void Test_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Returns silently when nothing is selected or a test is already running.
            if (Selected is null || busy)
            {
                return;
            }

            // The path is captured before awaiting, so the test uses the entry that was selected
            // when the button was pressed.
            string path =
                Selected.NetworkPath;

            using GlobalOperationManager.OperationLease? lease =
                GlobalOperationManager
                    .TryAcquire(
                        "Network Connection Test");

                // TryAcquire returns null when another app-wide operation holds the lease. An
                // acquired lease is released by the using declaration only when the method ends,
                // after the awaited test and the finally block.
                if (lease is null)
                {
                    statusText.Text =
                        Local(
                            "Another operation is running.",
                            "Hay otra operacion en curso.");

                    return;
                }

            try
            {
                SetBusy(true);

                statusText.Text =
                    Local(
                        "Testing network access...",
                        "Comprobando acceso de red...");

                // The await resumes on the UI thread, so the status controls can be set directly
                // afterwards.
                NetworkConnectionResult result =
                    await NetworkConnectionService
                        .TestAsync(path);

                // The colour depends on Available. The message is followed by the response time,
                // so a 42 ms result shows the message and then " | 42 ms".
                statusText.Foreground =
                    BrushFrom(
                        result.Available
                            ? "#70D6A4"
                            : "#EF8585");

                statusText.Text =
                    result.Message +
                    $" | {result.ResponseMilliseconds} ms";
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The store validates the saved path first. Then explorer.exe is started by its full path
        /// under the Windows folder, and the share path is passed as a single ArgumentList entry
        /// instead of a concatenated command line.
        /// </summary>
        private void Browse_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (Selected is null)
            {
                return;
            }

            try
            {
                if (!NetworkRepositoryStore
                    .IsValidNetworkPath(
                        Selected.NetworkPath))
                {
                    throw new InvalidOperationException(
                        "Invalid network path.");
                }

                string systemDirectory =
                    System.Environment.GetFolderPath(
                        System.Environment
                            .SpecialFolder
                            .Windows);

                System.Diagnostics.Process
                    .Start(
                        new System
                            .Diagnostics
                            .ProcessStartInfo
                        {
                            FileName =
                                System.IO.Path
                                    .Combine(
                                        systemDirectory,
                                        "explorer.exe"),
                            UseShellExecute =
                                false,
                            ArgumentList =
                            {
                                Selected.NetworkPath
                            }
                        });
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Checks GlobalOperationManager.IsBusy without taking a lease. The import window opens
        /// modally, so the status message is set only after that window closes.
        /// </summary>
        private void Import_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (Selected is null ||
                GlobalOperationManager
                    .IsBusy)
            {
                return;
            }

            try
            {
                BulkImportWindow importer =
                    new BulkImportWindow(
                        Selected
                            .NetworkPath)
                    {
                        Owner = this
                    };

                importer.ShowDialog();

                statusText.Text =
                    Local(
                        "Bulk import window closed.",
                        "Ventana de importacion cerrada.");
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
        }

        private void Delete_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (Selected is not
                NetworkRepository selected)
            {
                return;
            }

            // The default answer is No, so anything but an explicit Yes leaves the entry in place.
            if (MessageBox.Show(
                this,
                Local(
                    "Remove this saved network location? No files will be deleted from the NAS.",
                    "Eliminar esta ubicacion guardada? No se borraran archivos del NAS."),
                "ZENVALOR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No)
                    != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Deletes by Id rather than by name or path. The boxes are cleared because the
                // refreshed list no longer has a selection.
                NetworkRepositoryStore
                    .Delete(selected.Id);

                RefreshRepositories();
                nameBox.Clear();
                pathBox.Clear();
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
        }

        private void Refresh_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Re-reads the store, picking up changes made outside this window.
            RefreshRepositories();
        }
    }
}
