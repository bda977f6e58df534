/*
 * Allows one running copy per Windows session, prepares application storage, picks the interface
 * language from saved settings, and then merges the theme before normal startup continues. Another
 * copy is told the program is already running and shuts down. A storage failure ends the program
 * with exit code -1. A settings failure only falls back to the system language. OnExit releases
 * the mutex that OnStartup keeps.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the named mutex for the whole run. It is null when this process found another copy
        /// already running.
        /// </summary>
        private Mutex? instanceMutex;

        protected override void OnExit(ExitEventArgs e)
        {
            instanceMutex?.Dispose();
            instanceMutex = null;
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The "Local\" prefix limits the name to the current session. mutexCreated is false
            // when another process already holds a handle to this name.
            instanceMutex = new Mutex(false, @"Local\Zenvalor.TSI-Pro.Application", out bool mutexCreated);

            if (!mutexCreated)
            {
                // A second copy drops its handle at once, so OnExit has nothing left to release.
                instanceMutex.Dispose();
                instanceMutex = null;

                MessageBox.Show(
                    "ZENVALOR SOFTWARE INSTALLER PRO is already running.\n\n" +
                    "La aplicacion ya se esta ejecutando.",
                    "ZENVALOR",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                Shutdown();
                return;
            }

            try
            {
                ApplicationStorageService.Initialize();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "ZENVALOR storage initialization failed.\n\n" +
                    exception.Message);

                Shutdown(-1);
                return;
            }

            try
            {
                ApplicationSettings settings = ApplicationSettingsService.Load();

                // "system" means follow the operating system language; any other stored value goes
                // to SetLanguage unchanged.
                if (settings.Language == "system")
                {
                    LanguageService.Initialize();
                }
                else
                {
                    LanguageService.SetLanguage(settings.Language);
                }
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Settings initialization failed: " + exception.GetType().Name);
                // Initialize runs before the message box so that the message text uses the
                // language it has just chosen.
                LanguageService.Initialize();
                MessageBox.Show(
                    LanguageService.CurrentLanguage == "es"
                        ? "No se pudo cargar la configuracion. Se utilizara el idioma del sistema."
                        : "Unable to load preferences. The system language will be used.");
            }

            // The theme is merged only on the paths that reach this point, after the language is
            // set.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Themes/PremiumTheme.xaml", UriKind.Absolute)
            });

            base.OnStartup(e);
        }
    }
}
