/*
 * Builds a window in code for deployment profiles: a list of saved profiles, a name box and
 * Save, Load and Delete buttons. Save stores the queue handed in as a new profile, splitting its
 * catalogue and update package ids from its local package ids. Load returns the selected profile
 * through SelectedProfile and closes the dialog with a true result; Delete removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views
{
    /// <summary>
    /// A caller builds it with a queue, shows it with ShowDialog and reads SelectedProfile when the
    /// result is true.
    /// </summary>
    public class ProfileManagerWindow : Window
    {
        /// <summary>
        /// The caller's list is held by reference and read only when Save is clicked, so tasks
        /// added after the window opens are saved as well.
        /// </summary>
        private readonly List<DeploymentTask> queue;
        /// <summary>
        /// The list shows each profile's DisplayName rather than its type name.
        /// </summary>
        private readonly ListBox profileList = new ListBox { DisplayMemberPath = nameof(DeploymentProfile.DisplayName) };
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        /// <summary>
        /// Set only by Load_Click; it stays null when the window closes any other way.
        /// </summary>
        public DeploymentProfile? SelectedProfile { get; private set; }

        private static Brush BrushFrom(string color) =>
            (Brush)new BrushConverter().ConvertFromString(color)!;

        private static string Local(string en, string es) =>
            LanguageService.CurrentLanguage == "es" ? es : en;

        public ProfileManagerWindow(List<DeploymentTask> queue)
        {
            this.queue = queue;
            Title = "ZENVALOR - " + Local("Deployment Profiles", "Perfiles de despliegue");
            Width = 640;
            Height = 520;
            Background = BrushFrom("#111722");
            Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(24) };
            var header = new TextBlock
            {
                Text = Local("Deployment Profiles", "Perfiles de despliegue"),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFrom("#E5BC66"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var bottom = new StackPanel();
            bottom.Children.Add(new TextBlock { Text = Local("Profile name", "Nombre del perfil"), Margin = new Thickness(0, 8, 0, 4) });
            bottom.Children.Add(nameBox);
            var actions = new WrapPanel();
            actions.Children.Add(MakeButton(Local("Save current queue", "Guardar cola actual"), Save_Click));
            actions.Children.Add(MakeButton(Local("Load", "Cargar"), Load_Click));
            actions.Children.Add(MakeButton(Local("Delete", "Eliminar"), Delete_Click));
            bottom.Children.Add(actions);
            bottom.Children.Add(statusText);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            profileList.Background = BrushFrom("#1B2433");
            profileList.Foreground = Brushes.White;
            root.Children.Add(profileList);
            Content = root;

            // The list is filled before the window is shown; a failure to read the store appears
            // in the status text.
            Refresh();
        }

        private static Button MakeButton(string text, RoutedEventHandler handler)
        {
            var button = new Button
            {
                Content = text,
                Background = BrushFrom("#293548"),
                Foreground = Brushes.White,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 5, 8, 5)
            };
            button.Click += handler;
            return button;
        }

        private void Refresh()
        {
            // When the store cannot be read, the list keeps its previous items and the error text
            // is shown.
            try { profileList.ItemsSource = DeploymentProfileStore.Load(); }
            catch (Exception ex) { statusText.Text = ex.Message; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is trimmed, and no check for an empty name is made here.
                var profile = new DeploymentProfile
                {
                    Name = nameBox.Text.Trim(),
                    OnlinePackageIds = queue
                        .Select(t => t.OnlinePackage?.PackageId ?? t.UpdatePackage?.PackageId)
                        .OfType<string>()
                        .ToList(),
                    OfflinePackageIds = queue
                        .Select(t => t.OfflinePackage?.Id)
                        .OfType<string>()
                        .ToList()
                };
                DeploymentProfileStore.Save(profile);
                statusText.Text = Local($"Saved: {profile.DisplayName}", $"Guardado: {profile.DisplayName}");
                // The name box is cleared and the list reloaded only after a successful save; on
                // failure the typed name stays.
                nameBox.Clear();
                Refresh();
            }
            catch (Exception ex) { statusText.Text = ex.Message; }
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            if (profileList.SelectedItem is not DeploymentProfile profile)
            {
                statusText.Text = Local("Select a profile.", "Selecciona un perfil.");
                return;
            }

            SelectedProfile = profile;
            // Setting DialogResult closes a window opened with ShowDialog, and it throws if the
            // window was opened with Show.
            DialogResult = true;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, Delete does nothing, while Load asks for a selection.
            if (profileList.SelectedItem is not DeploymentProfile profile) return;
            try
            {
                // The profile is deleted by Id, so it does not matter whether other profiles share
                // its name.
                DeploymentProfileStore.Delete(profile.Id);
                statusText.Text = Local($"Deleted: {profile.Name}", $"Eliminado: {profile.Name}");
                Refresh();
            }
            catch (Exception ex) { statusText.Text = ex.Message; }
        }
    }
}
