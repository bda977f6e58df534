/*
 * Builds a WPF window in code that collects an edition, language, architecture and app selection.
 * It turns that selection into deployment tool XML files, or hands it to the deployment services
 * to download or install Office. Every action button is created through AddButton, which writes
 * synchronous exceptions to the console TextBox through Append and also shows them in a message
 * box. Most long-running actions follow the same steps: check the local busy flags and
 * GlobalOperationManager, take a lease, disable the window, run the service call on Task.Run with
 * progress routed back to Append, and then record the outcome with OperationHistoryService in a
 * finally block (repository inspection skips history). State shared between actions is limited to
 * three busy flags and the path of the last extracted setup.exe.
 */
#pragma warning disable
namespace ValsaNex.Views
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml.Linq;
    using System.Globalization;
    using ValsaNex.Services;

    public sealed class Microsoft365DeploymentWindow : Window
    {
        /// <summary>
        /// Set for the whole run of InstallMicrosoft365Async and RunRepositoryDeploymentAsync.
        /// While it is true, a Closing handler cancels window close, and inspection, acquisition
        /// and repository deployment refuse to start.
        /// </summary>
        private bool installationBusy;
        /// <summary>
        /// Set during RunOfficeInspectionAsync. While it is true, the window refuses to close, and
        /// acquisition and repository deployment return without starting.
        /// </summary>
        private bool inspectionBusy;
        /// <summary>
        /// Set during AcquireOfficialOdtAsync. While it is true, the window refuses to close, and
        /// repository deployment returns without starting.
        /// </summary>
        private bool acquisitionBusy;
        /// <summary>
        /// Holds the setup.exe path returned by ExtractAsync after a completed acquisition and is
        /// null until then. InstallMicrosoft365Async uses it to preselect the file and folder in
        /// its dialog, and falls back to the acquisition cache root when it is null.
        /// </summary>
        private string? acquiredOdtSetup;
        /// <summary>
        /// Parses a colour string into a new Brush on each call. ConvertFromString throws on an
        /// unparsable string, so every literal passed here must be a valid colour string.
        /// </summary>
        private static Brush Colour(string hex) =>
            (Brush)new BrushConverter().ConvertFromString(hex);
        /// <summary>
        /// Returns the Spanish text only when CurrentLanguage is exactly "es"; any other value
        /// yields the English text. The choice is made at call time, so labels built in the
        /// constructor keep the language that was active when the window was created.
        /// </summary>
        private string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;

        /// <summary>
        /// Item index drives the product choice everywhere: 0 maps to O365BusinessRetail, 1 maps to
        /// O365ProPlusRetail, and 2 is rejected by every method that builds or runs a
        /// configuration.
        /// </summary>
        private readonly ComboBox edition = new();
        private readonly ComboBox language = new();
        private readonly ComboBox architecture = new();
        private readonly TextBox output = new();
        /// <summary>
        /// Keyed by the name shown on each check box. The same key is written unchanged into
        /// ExcludeApp ID attributes and passed as an exclusion name to the deployment service.
        /// </summary>
        private readonly Dictionary<string, CheckBox> officeApps = new();
        /// <summary>
        /// Display name and language ID pairs. The language combo is filled in this exact order, so
        /// its SelectedIndex indexes this array directly to recover the ID. The first ID, MatchOS,
        /// gets special handling in the configuration builders.
        /// </summary>
        private readonly (string Name, string Id)[] languages =
        {
            ("Automatic - Match Windows","MatchOS"),
            ("English - United States","en-us"),
            ("English - United Kingdom","en-gb"),
            ("Spanish - Spain","es-es"),
            ("Spanish - Mexico","es-mx"),
            ("French","fr-fr"),
            ("German","de-de"),
            ("Italian","it-it"),
            ("Portuguese - Portugal","pt-pt"),
            ("Portuguese - Brazil","pt-br"),
            ("Dutch","nl-nl"),
            ("Arabic","ar-sa"),
            ("Chinese - Simplified","zh-cn"),
            ("Chinese - Traditional","zh-tw"),
            ("Japanese","ja-jp"),
            ("Korean","ko-kr"),
            ("Russian","ru-ru"),
            ("Polish","pl-pl"),
            ("Turkish","tr-tr"),
            ("Swedish","sv-se"),
            ("Danish","da-dk"),
            ("Finnish","fi-fi"),
            ("Greek","el-gr"),
            ("Hebrew","he-il"),
            ("Hindi","hi-in")
        };

        /// <summary>
        /// Builds the UI in display order: headings, the three combos, the app check boxes, the
        /// action buttons, the repository controls, then the console. Handlers wired here apply the
        /// edition rules and cancel closing while a busy flag is set.
        /// </summary>
        public Microsoft365DeploymentWindow()
        {
            Title = "ZENVALOR - Microsoft 365 Deployment";
            Width = 1050;
            Height = 820;
            MinWidth = 720;
            MinHeight = 550;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Colour("#111722");
            Foreground = Brushes.White;

            StackPanel layout = new()
            { Margin = new Thickness(24) };

            layout.Children.Add(new TextBlock
            {
                Text = "ZENVALOR",
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                Foreground = Colour("#E5BC66")
            });

            layout.Children.Add(new TextBlock
            {
                Text = "SOFTWARE INSTALLER PRO",
                Foreground = Colour("#9CAEC6")
            });

            layout.Children.Add(new TextBlock
            {
                Text =
                Local("Microsoft 365 Deployment Centre",
                      "Centro de instalacion de Microsoft 365"),
                FontSize = 25,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0,20,0,8)
            });

            layout.Children.Add(new TextBlock
            {
                Text =
                Local("Official Microsoft installation and genuine licensing",
                      "Instalacion oficial y licencias originales de Microsoft"),
                Foreground = Colour("#9CAEC6"),
                TextWrapping = TextWrapping.Wrap
            });

            // Shows the display name and culture name of the current UI culture, for example
            // "English (United States) (en-US)".
            layout.Children.Add(new TextBlock
            {
                Text =
                    Local("Current Windows UI language: ",
                          "Idioma actual de Windows: ")
                    + CultureInfo.CurrentUICulture.DisplayName
                    + " (" + CultureInfo.CurrentUICulture.Name + ")",
                Foreground = Colour("#70D6A4"),
                Margin = new Thickness(0,15,0,5)
            });

            AddLabel(layout,
                Local("Microsoft 365 edition",
                      "Edicion de Microsoft 365"));

            // Item order matters because the builders map index 0 and 1 to product IDs and treat
            // index 2 as the consumer edition.
            edition.Items.Add("Microsoft 365 Apps for business");
            edition.Items.Add("Microsoft 365 Apps for enterprise");
            edition.Items.Add("Microsoft 365 Personal / Family");
            edition.SelectedIndex = 0;

            ConfigureCombo(edition);

            layout.Children.Add(edition);

            AddLabel(layout,
                Local("Installation language",
                      "Idioma de instalacion"));

            // Only the MatchOS entry gets a localized label; every other entry keeps its English
            // name. Exactly one item is added per array entry, which keeps combo indexes aligned
            // with the languages array.
            foreach (var item in languages)
                language.Items.Add(
                    item.Id == "MatchOS"
                        ? Local("Automatic - Match Windows",
                                "Automatico - Idioma de Windows")
                        : item.Name);

            language.SelectedIndex = 0;
            ConfigureCombo(language);

            layout.Children.Add(language);

            AddLabel(layout,
                Local("Office architecture",
                      "Arquitectura de Office"));

            architecture.Items.Add("64-bit");
            architecture.Items.Add("32-bit");

            // Defaults to 64-bit on a 64-bit OS and to 32-bit otherwise. The builders map index 0
            // to "64" and any other index to "32".
            architecture.SelectedIndex =
                Environment.Is64BitOperatingSystem
                    ? 0
                    : 1;

            ConfigureCombo(architecture);

            layout.Children.Add(architecture);

            AddLabel(layout,
                Local("Office applications",
                      "Aplicaciones de Office"));

            WrapPanel appPanel = new()
            {
                Margin = new Thickness(0,5,0,10)
            };

            // Each name becomes both the check box label and its officeApps key. All boxes start
            // checked, so the defaults produce no ExcludeApp entries.
            foreach (string app in new[]
            {
                "Word",
                "Excel",
                "PowerPoint",
                "Outlook",
                "OneNote",
                "Access"
            })
            {
                CheckBox box = new()
                {
                    Content = app,
                    IsChecked = true,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0,8,24,8)
                };

                // Dictionary.Add throws on a repeated key, so the name list above must not contain
                // duplicates.
                officeApps.Add(app,box);
                appPanel.Children.Add(box);
            }

            layout.Children.Add(appPanel);

            TextBlock requirements = new()
            {
                Text =
                    Local(
                    "Activation requires a matching Microsoft licence. Trial eligibility is determined by Microsoft. Existing Office installations must be reviewed before deployment.",
                    "La activacion requiere una licencia compatible de Microsoft. Las pruebas dependen de Microsoft. Revise las instalaciones existentes de Office."),
                Foreground = Colour("#E5BC66"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,5,0,12)
            };

            layout.Children.Add(requirements);

            WrapPanel actions = new();

            // The returned button is kept so that the edition handler further down can disable
            // generation for the consumer edition.
            Button generate = AddButton(
                actions,
                Local("Generate configuration",
                      "Generar configuracion"),
                GenerateConfiguration,
                true);

            // The link buttons only launch the shell through OpenOfficialPage and never touch the
            // busy flags or the global lease.
            AddButton(
                actions,
                Local("Download official ODT",
                      "Descargar ODT oficial"),
                () => OpenOfficialPage(
                    "https://www.microsoft.com/en-us/download/details.aspx?id=49117"));

            AddButton(
                actions,
                Local(
                "Personal / Family installation",
                "Instalacion Personal / Familia"),
                () => OpenOfficialPage(
                "https://account.microsoft.com/services"));

            // The ms-settings URI opens the Settings apps page through the shell instead of a
            // browser.
            AddButton(
                actions,
                Local(
                "Windows Installed Apps",
                "Aplicaciones instaladas"),
                () => OpenOfficialPage(
                "ms-settings:appsfeatures"));

            // The returned task is discarded, so errors from the deployment run reach the console
            // only through InstallMicrosoft365Async's own catch blocks, not through the AddButton
            // handler.
            Button installButton = AddButton(
                actions,
                Local(
                "Install Microsoft 365",
                "Instalar Microsoft 365"),
                ()=>_=InstallMicrosoft365Async(),
                true);

            // This is the only handler that changes installButton. Index 2 disables it; the second
            // edition handler further down covers the other controls.
            edition.SelectionChanged += delegate
            {
                installButton.IsEnabled =
                    edition.SelectedIndex != 2;
            };

            // Cancelling Closing while installationBusy is set keeps the window open during an
            // install or a repository deployment. The close request is dropped rather than
            // deferred.
            Closing += (_, e) =>
            {
                if (installationBusy)
                {
                    e.Cancel = true;
                }
            };

            // The async lambda becomes an async void Action, so the AddButton catch does not see
            // exceptions raised after its first await. RunOfficeInspectionAsync catches errors
            // from its service call itself.
            AddButton(
                actions,
                Local("Detect installed Office",
                      "Detectar Office instalado"),
                async () => await RunOfficeInspectionAsync(false));

            AddButton(
                actions,
                Local("Validate official ODT",
                      "Validar ODT oficial"),
                async () => await RunOfficeInspectionAsync(true));

            Closing += (_, e) =>
            {
                if (inspectionBusy)
                {
                    e.Cancel = true;
                }
            };

            AddButton(
                actions,
                Local("Acquire official ODT",
                      "Obtener ODT oficial"),
                async () => await AcquireOfficialOdtAsync(),
                true);

            Closing += (_, e) =>
            {
                if (acquisitionBusy)
                {
                    e.Cancel = true;
                }
            };

            layout.Children.Add(actions);

            // Repository controls are inserted after the action buttons and before the console
            // label, which keeps the console near the bottom of the layout.
            AddOfficeRepositoryControls(layout);

            // For the consumer edition this disables language, architecture, the app panel and the
            // generate button. The repository buttons stay enabled, because their methods reject
            // index 2 themselves.
            edition.SelectionChanged += delegate
            {
                bool enabled =
                    edition.SelectedIndex != 2;

                language.IsEnabled = enabled;
                architecture.IsEnabled = enabled;
                appPanel.IsEnabled = enabled;
                generate.IsEnabled = enabled;
            };

            AddLabel(layout,
                Local(
                "ZENVALOR Deployment Console",
                "Consola de instalacion ZENVALOR"));

            output.Background = Colour("#0D121C");
            output.Foreground = Colour("#DCE7F5");
            output.BorderBrush = Colour("#35445B");
            output.FontFamily = new FontFamily("Consolas");
            output.FontSize = 12;
            output.IsReadOnly = true;
            output.Height = 170;
            output.Padding = new Thickness(12);
            output.VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto;
            output.TextWrapping = TextWrapping.Wrap;
            // The initial text has no timestamp. Append puts a newline before each message, so the
            // first logged entry starts on the next line.
            output.Text =
                "ZENVALOR Microsoft 365 Deployment\r\n"
                + Local("Ready to generate installation configuration.",
                        "Preparado para generar la configuracion.");

            layout.Children.Add(output);

            layout.Children.Add(
                new TextBlock
                {
                    Text = "Developed by Sample Developer",
                    Foreground = Colour("#E5BC66"),
                    Margin = new Thickness(0,15,0,5)
                });

            // Disabling horizontal scrolling makes wrapping TextBlocks reflow to the window width
            // instead of growing sideways.
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility =
                    ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility =
                    ScrollBarVisibility.Disabled,
                Content = layout
            };
        }

        /// <summary>
        /// Adds a gold, semibold section heading with top spacing; every form section label is
        /// created through this method.
        /// </summary>
        private void AddLabel(StackPanel panel,string text) =>
            panel.Children.Add(
                new TextBlock
                {
                    Text = text,
                    Foreground=Colour("#E5BC66"),
                    FontWeight=FontWeights.SemiBold,
                    Margin=new Thickness(0,15,0,6)
                });

        /// <summary>
        /// With left alignment, each combo sizes to its content, clamped between 320 and 650 pixels
        /// wide.
        /// </summary>
        private static void ConfigureCombo(ComboBox combo)
        {
            combo.Height = 36;
            combo.MaxWidth = 650;
            combo.HorizontalAlignment =
                HorizontalAlignment.Left;
            combo.MinWidth = 320;
        }

        /// <summary>
        /// Creates a styled button, appends it to panel and returns it so the caller can change
        /// IsEnabled later. When primary is true the button gets a light background with dark text;
        /// otherwise it gets a dark background with white text.
        /// </summary>
        private Button AddButton(
            WrapPanel panel,
            string title,
            Action action,
            bool primary=false)
        {
            Button button=new()
            {
                Content=title,
                Background=
                    Colour(primary?"#E5BC66":"#293548"),
                Foreground=
                    primary?Colour("#111722"):Brushes.White,
                Padding=new Thickness(16,11,16,11),
                Margin=new Thickness(0,0,8,8),
                BorderBrush=Colour("#35445B")
            };

            // Exceptions thrown synchronously by action are written to the console and shown in a
            // message box instead of reaching the dispatcher. Examples are the
            // InvalidOperationException validation errors from both generators and any XDocument
            // save or load failure.
            button.Click +=
                (_,_)=>
                {
                    try
                    {
                        action();
                    }
                    catch(Exception ex)
                    {
                        Append("[ERROR] "+ex.Message);
                        MessageBox.Show(this,ex.Message);
                    }
                };

            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Adds each message on a new line with a 24-hour local timestamp, for example "[14:05:09]
        /// Installation cancelled.". It touches the TextBox, so it must run on the UI thread.
        /// </summary>
        private void Append(string message)
        {
            output.AppendText(
                Environment.NewLine
                + "["
                + DateTime.Now.ToString("HH:mm:ss")
                + "] "
                + message);

            output.ScrollToEnd();
        }

        /// <summary>
        /// UseShellExecute hands the string to the shell, so web addresses open in the default
        /// browser and ms-settings URIs open in Settings. Process.Start may return null for shell
        /// launches; the using declaration accepts null, and the method never waits for the
        /// process.
        /// </summary>
        private static void OpenOfficialPage(string url)
        {
            using System.Diagnostics.Process? process =
                System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName=url,
                    UseShellExecute=true
                });
        }

        /// <summary>
        /// Validates the selection, asks for the extracted setup.exe, confirms with the user, takes
        /// the global lease, and then awaits InstallAsync on the thread pool. Afterwards it logs
        /// the Office detection results. It returns silently when busy or when a combo index is out
        /// of range.
        /// </summary>
        private async Task InstallMicrosoft365Async()
        {
            // Returns without any message when this window is already installing or when
            // GlobalOperationManager reports another operation.
            if (installationBusy ||
                GlobalOperationManager.IsBusy)
            {
                return;
            }

            // Rejects index 2 and an empty edition selection, since only the Business and
            // Enterprise product IDs are mapped below.
            if (edition.SelectedIndex < 0 ||
                edition.SelectedIndex > 1)
            {
                MessageBox.Show(
                    this,
                    Local(
                    "Use the official account page for Personal or Family.",
                    "Utilice la pagina oficial para Personal o Familia."));

                return;
            }

            // Keeps the language index inside the languages array so that the lookup below cannot
            // throw.
            if (language.SelectedIndex < 0 ||
                language.SelectedIndex >= languages.Length ||
                architecture.SelectedIndex < 0)
            {
                return;
            }

            // At least one app must stay checked; excluding all six would leave nothing to
            // install.
            if (!officeApps.Values.Any(x =>
                x.IsChecked == true))
            {
                MessageBox.Show(
                    this,
                    Local(
                    "Select at least one Office application.",
                    "Seleccione al menos una aplicacion."));

                return;
            }

            // Index 0 maps to the Business product ID and index 1 maps to the ProPlus ID; index 2
            // was rejected above.
            string product =
                edition.SelectedIndex == 0
                    ? "O365BusinessRetail"
                    : "O365ProPlusRetail";

            string selectedLanguage =
                languages[language.SelectedIndex].Id;

            string arch =
                architecture.SelectedIndex == 0
                    ? "64"
                    : "32";

            // Exclusions are the keys of unchecked boxes. For example, unticking Outlook and
            // Access yields ["Outlook","Access"], and leaving everything ticked yields an empty
            // array.
            string[] exclusions =
                officeApps
                .Where(x =>
                    x.Value.IsChecked != true)
                .Select(x => x.Key)
                .ToArray();

            // Before any acquisition, the dialog opens in the acquisition cache root. After an
            // acquisition, it opens in the extracted folder with that setup.exe preselected. The
            // filter only accepts files named setup.exe.
            OpenFileDialog dialog = new()
            {
                Title=Local(
                "Select official extracted ODT setup.exe",
                "Seleccione setup.exe del ODT oficial"),
                Filter="Office Deployment Tool (setup.exe)|setup.exe",
                InitialDirectory=acquiredOdtSetup==null
                    ? OfficeAcquisitionService.CacheRoot
                    : Path.GetDirectoryName(acquiredOdtSetup)??"",
                FileName=acquiredOdtSetup??"",
                CheckFileExists=true,
                Multiselect=false
            };

            if (dialog.ShowDialog(this)!=true)
            {
                return;
            }

            // The default button is No, so the install continues only on an explicit Yes.
            if (MessageBox.Show(
                this,
                Local(
                "Install Microsoft 365 using the selected official deployment tool?",
                "Instalar Microsoft 365 con la herramienta oficial?")
                + "\n\n"
                + product
                + "\nLanguage: "
                + selectedLanguage
                + "\nArchitecture: "
                + arch
                + "-bit\n\n"
                + Local(
                "Internet access and a matching genuine licence are required. Existing Office registrations will block this initial deployment mode. Windows may request administrator approval.",
                "Se requiere Internet y una licencia original compatible. Las instalaciones existentes bloquearan esta operacion. Windows puede solicitar permisos de administrador."),
                "ZENVALOR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)!=MessageBoxResult.Yes)
            {
                return;
            }

            using GlobalOperationManager.OperationLease? lease =
                GlobalOperationManager.TryAcquire(
                    "Microsoft 365 Deployment");

            // A null lease stops the method before any state changes. A granted lease is disposed
            // by the using declaration when the method returns, which happens after the finally
            // block below has run.
            if (lease is null)
            {
                return;
            }

            // From here on, only the finally block clears installationBusy and re-enables the
            // window, so every path, including exceptions, restores the UI. Disabling the window
            // also greys out every button during the run.
            installationBusy=true;
            IsEnabled=false;

            DateTime started=DateTime.UtcNow;
            int? exitCode=null;
            // Starts as "Failed" so that an exception skipping the assignments below is still
            // recorded as a failure.
            string result="Failed";
            try
            {
                Append(
                "--------------------------------");

                Append(
                "MICROSOFT 365 DEPLOYMENT");

                // The Progress instance is created on the UI thread and posts its callbacks back
                // to that thread. This lets Append update the TextBox safely while InstallAsync
                // runs on the thread pool.
                IProgress<string> progress =
                    new Progress<string>(message=>
                    {
                        Append(message);
                    });

                // Task.Run unwraps the async lambda to the inner exit code, and any Win32Exception
                // raised inside surfaces at this await.
                int code=await Task.Run(()=>
                    Microsoft365DeploymentService
                        .InstallAsync(
                            dialog.FileName,
                            product,
                            arch,
                            selectedLanguage,
                            exclusions,
                            progress));

                exitCode=code;
                // Exit code 0 only means the tool finished; the detection step below reports what
                // is actually registered on the machine.
                result=code==0
                    ? "ODT completed - verify Office"
                    : "Failed - review ODT result";
                Append(result);

                Append(
                    "Activation must be completed using a matching Microsoft licence.");

                OfficeDetectionResult detection=
                    await Task.Run(
                        Microsoft365DeploymentService.DetectOffice);

                foreach(string detail in detection.Details)
                {
                    Append(detail);
                }

                if(!detection.Detected)
                {
                    Append(
                        "Office registration not detected. "
                        + "Manual verification required.");
                }
            }
            catch(System.ComponentModel.Win32Exception ex)
                when(ex.NativeErrorCode==1223)
            {
                // Native error 1223 is recorded as "Cancelled" rather than "Failed". Any other
                // Win32Exception falls through to the general catch below.
                result="Cancelled";
                Append("Installation cancelled.");
            }
            catch(Exception ex)
            {
                Append("[ERROR] "+ex.Message);
            }
            finally
            {
                try
                {
                    // History failures are handled in two ways: a false return with historyError
                    // and a thrown exception both become console lines. Neither one can skip the
                    // flag reset that follows.
                    if(!OperationHistoryService.Record(
                        product,
                        "Microsoft 365 Installation",
                        "Office Deployment Tool",
                        result,
                        started,
                        exitCode,
                        out string historyError))
                    {
                        Append("[HISTORY] "+historyError);
                    }
                }
                catch(Exception historyEx)
                {
                    Append("[HISTORY] "+historyEx.Message);
                }

                installationBusy=false;
                IsEnabled=true;
            }
        }

        /// <summary>
        /// Read-only diagnostics. With validateOdt it asks for a setup.exe and passes it to
        /// ValidateOdtAsync; otherwise it lists details from InspectOfficeDetails. Both paths write
        /// a history entry.
        /// </summary>
        private async Task RunOfficeInspectionAsync(bool validateOdt)
        {
            if(inspectionBusy
                || installationBusy
                || GlobalOperationManager.IsBusy)
            {
                return;
            }

            string? selectedFile=null;

            // The file is picked before the lease is taken, so cancelling the dialog ends the
            // method without acquiring a lease or writing history.
            if(validateOdt)
            {
                OpenFileDialog dialog=new()
                {
                    Title=Local(
                        "Select extracted official ODT",
                        "Seleccione el ODT oficial"),
                    Filter=
                        "Office Deployment Tool (setup.exe)|setup.exe",
                    CheckFileExists=true,
                    Multiselect=false
                };

                if(dialog.ShowDialog(this)!=true)
                {
                    return;
                }

                selectedFile=dialog.FileName;
            }

            using GlobalOperationManager.OperationLease? lease=
                GlobalOperationManager.TryAcquire(
                    "Microsoft 365 Inspection");

            if(lease is null)
            {
                return;
            }

            inspectionBusy=true;
            IsEnabled=false;

            DateTime started=DateTime.UtcNow;
            string result="Failed";

            try
            {
                Append(
                "--------------------------------");

                Append(
                    validateOdt
                    ? "OFFICIAL ODT VALIDATION"
                    : "OFFICE INSTALLATION INSPECTION");

                List<string> details;

                // selectedFile is non-null exactly when validateOdt is true, because cancelling
                // the dialog returned earlier.
                if(selectedFile is not null)
                {
                    details=await Task.Run(
                        ()=>Microsoft365DeploymentService
                            .ValidateOdtAsync(
                                selectedFile));

                    // Validation passes only when the details contain the service's exact
                    // identity line.
                    result=details.Contains(
                        Microsoft365DeploymentService.IdentityPassed)
                        ? "Preliminary validation passed"
                        : "Review required";
                }
                else
                {
                    details=await Task.Run(
                        Microsoft365DeploymentService
                            .InspectOfficeDetails);

                    result="Inspection completed";
                }

                foreach(string detail in details)
                {
                    Append(detail);
                }

                Append(result);

                // This line is printed only when the try block completes; an exception skips it.
                Append(
                    "Office modified: NO");
            }
            catch(Exception ex)
            {
                Append("[ERROR] "+ex.Message);
            }
            finally
            {
                try
                {
                    // Inspections have no process exit code, so null is recorded.
                    if(!OperationHistoryService.Record(
                        "Microsoft 365",
                        validateOdt
                            ? "ODT Validation"
                            : "Office Inspection",
                        "Read-only diagnostics",
                        result,
                        started,
                        null,
                        out string historyError))
                    {
                        Append("[HISTORY] "+historyError);
                    }
                }
                catch(Exception historyEx)
                {
                    Append("[HISTORY] "+historyEx.Message);
                }

                inspectionBusy=false;
                IsEnabled=true;
            }
        }

        /// <summary>
        /// Downloads the deployment tool package through OfficeAcquisitionService. After the user
        /// agrees, it runs the extraction and remembers the resulting setup.exe for the install
        /// dialog. It refuses to start while any local flag or the global manager reports work.
        /// </summary>
        private async Task AcquireOfficialOdtAsync()
        {
            if(acquisitionBusy
                || installationBusy
                || inspectionBusy
                || GlobalOperationManager.IsBusy)
            {
                return;
            }

            MessageBoxResult accepted=MessageBox.Show(
                this,
                Local(
                    "Download the official Office Deployment Tool from Microsoft?",
                    "Descargar la herramienta oficial de Microsoft?"),
                "ZENVALOR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if(accepted!=MessageBoxResult.Yes)
            {
                return;
            }

            using GlobalOperationManager.OperationLease? lease=
                GlobalOperationManager.TryAcquire(
                    "Official ODT Acquisition");

            if(lease is null)
            {
                return;
            }

            acquisitionBusy=true;
            IsEnabled=false;

            DateTime started=DateTime.UtcNow;
            string result="Failed";

            try
            {
                using CancellationTokenSource timeout=
                    new(TimeSpan.FromMinutes(5));

                IProgress<string> progress=new Progress<string>(message=>
                {
                    Append(message);
                });

                // The five-minute token covers the download and the extraction's signature and
                // hash checks below.
                OfficeAcquisitionResult package=
                    await Task.Run(
                        ()=>OfficeAcquisitionService
                            .DownloadAsync(
                                progress,
                                timeout.Token));

                // The extraction folder is copied to the clipboard before the prompt so that the
                // user can paste it into the extraction wizard's location field.
                Append("Verified package: "+package.PackagePath);

                System.Windows.Clipboard.SetText(
                    package.ExtractionFolder);

                string instructions=
                    Local(
                    "Microsoft's extraction wizard will open. Accept Microsoft's terms if you agree, then paste the following folder into the extraction location:",
                    "Se abrira el asistente de Microsoft. Acepte los terminos si esta de acuerdo y pegue esta carpeta como destino:")
                    +"\n\n"
                    +package.ExtractionFolder
                    +"\n\n"
                    +Local(
                    "The path has been copied to the clipboard. Continue?",
                    "La ruta se ha copiado al portapapeles. Continuar?");

                // Declining here returns right after the verified download. The finally block
                // still runs, so history records the partial result.
                if(MessageBox.Show(
                    this,
                    instructions,
                    "ZENVALOR",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No)!=MessageBoxResult.Yes)
                {
                    result="Download verified - extraction cancelled";
                    Append(result);
                    return;
                }

                // Only a completed extraction updates acquiredOdtSetup. If ExtractAsync throws,
                // the previous value is kept for the install dialog.
                acquiredOdtSetup=await Task.Run(
                    ()=>OfficeAcquisitionService
                        .ExtractAsync(
                            package,
                            progress,
                            timeout.Token));

                result="ODT downloaded and validated";
                Append(result);
                Append("Cached setup: "+acquiredOdtSetup);
                Append("Office installation executed: NO");
            }
            catch(Exception ex)
            {
                // Any download, clipboard or extraction error leaves result as "Failed" and points
                // the user to the manual download button.
                Append("[ERROR] "+ex.Message);
                Append(
                    "Use the official Microsoft download page if acquisition fails.");
            }
            finally
            {
                try
                {
                    if(!OperationHistoryService.Record(
                        "Microsoft Office Deployment Tool",
                        "ODT Acquisition",
                        "Microsoft Download Centre",
                        result,
                        started,
                        null,
                        out string historyError))
                    {
                        Append("[HISTORY] "+historyError);
                    }
                }
                catch(Exception historyEx)
                {
                    Append("[HISTORY] "+historyEx.Message);
                }

                acquisitionBusy=false;
                IsEnabled=true;
            }
        }

        /// <summary>
        /// Holds the repository folder path. Inspection, both repository generators and repository
        /// deployment each trim this text when they start.
        /// </summary>
        private readonly TextBox officeRepository=new();
        /// <summary>
        /// Unchecked by default. It is passed to CreateConfiguration, and to InstallAsync for
        /// repository installs only.
        /// </summary>
        private readonly CheckBox officeCdnFallback=new();

        /// <summary>
        /// Adds the repository section: path box, fallback check box, and six buttons that browse,
        /// inspect, generate either configuration, download, or install.
        /// </summary>
        private void AddOfficeRepositoryControls(StackPanel layout)
        {
            AddLabel(
                layout,
                Local(
                    "Offline and NAS deployment",
                    "Instalacion sin conexion y NAS"));

            layout.Children.Add(new TextBlock
            {
                Text=Local(
                    "Select the folder containing Office installation data, or an empty folder for downloading the repository.",
                    "Seleccione la carpeta de datos de Office o una carpeta vacia para descargar el repositorio."),
                Foreground=Colour("#9CAEC6"),
                TextWrapping=TextWrapping.Wrap
            });

            officeRepository.Background=Colour("#202C3E");
            officeRepository.Foreground=Brushes.White;
            officeRepository.BorderBrush=Colour("#35445B");
            officeRepository.Padding=new Thickness(10);
            officeRepository.Margin=new Thickness(0,8,0,8);
            layout.Children.Add(officeRepository);

            officeCdnFallback.Content=Local(
                "Allow Microsoft CDN language fallback",
                "Permitir idiomas desde CDN de Microsoft");
            officeCdnFallback.Foreground=Brushes.White;
            officeCdnFallback.IsChecked=false;
            officeCdnFallback.Margin=new Thickness(0,5,0,10);
            layout.Children.Add(officeCdnFallback);

            WrapPanel actions=new();

            // The text box is only overwritten when the user confirms the folder dialog;
            // cancelling keeps any typed path.
            AddButton(
                actions,
                Local("Browse repository","Examinar repositorio"),
                ()=>
                {
                    OpenFolderDialog dialog=new();

                    if(dialog.ShowDialog(this)==true)
                    {
                        officeRepository.Text=dialog.FolderName;
                    }
                });

            // The returned task is discarded; InspectOfficeRepositoryAsync writes its own errors
            // to the console.
            AddButton(
                actions,
                Local("Inspect repository","Inspeccionar repositorio"),
                ()=>_=InspectOfficeRepositoryAsync());

            AddButton(
                actions,
                Local(
                    "Generate download configuration",
                    "Generar configuracion de descarga"),
                ()=>GenerateRepositoryConfiguration(true));

            AddButton(
                actions,
                Local(
                    "Generate offline configuration",
                    "Generar configuracion sin conexion"),
                ()=>GenerateRepositoryConfiguration(false),
                true);

            AddButton(
                actions,
                Local(
                    "Download Office Repository",
                    "Descargar repositorio Office"),
                async ()=>await RunRepositoryDeploymentAsync(true));

            AddButton(
                actions,
                Local(
                    "Install from Repository",
                    "Instalar desde repositorio"),
                async ()=>await RunRepositoryDeploymentAsync(false),
                true);

            layout.Children.Add(actions);
        }

        /// <summary>
        /// Lists repository details without writing history. It checks only GlobalOperationManager,
        /// and it blocks closing with a handler that is attached for the run and removed in
        /// finally.
        /// </summary>
        private async Task InspectOfficeRepositoryAsync()
        {
            if(GlobalOperationManager.IsBusy)
            {
                return;
            }

            // The path is read on the UI thread before Task.Run, because the pool thread must not
            // touch the TextBox.
            string location=officeRepository.Text.Trim();

            using GlobalOperationManager.OperationLease? lease=
                GlobalOperationManager.TryAcquire(
                    "Office repository inspection");

            if(lease is null)
            {
                return;
            }

            IsEnabled=false;

            // A named handler lets finally remove exactly this instance; an inline lambda could
            // not be detached later.
            CancelEventHandler block=(_,e)=>
            {
                e.Cancel=true;
            };

            Closing+=block;

            try
            {
                List<string> details=await Task.Run(
                    ()=>OfficeRepositoryService
                        .InspectRepository(location));

                Append("------------------------------");

                foreach(string detail in details)
                {
                    Append(detail);
                }
            }
            catch(Exception ex)
            {
                Append("[ERROR] "+ex.Message);
            }
            finally
            {
                Closing-=block;
                IsEnabled=true;
            }
        }

        /// <summary>
        /// Builds and saves a repository configuration. downloadMode selects a download file, which
        /// has no app exclusions; otherwise it builds an offline install file, which carries
        /// ExcludeApp entries. Validation failures throw InvalidOperationException, and the
        /// AddButton handler reports them.
        /// </summary>
        private void GenerateRepositoryConfiguration(
            bool downloadMode)
        {
            if(edition.SelectedIndex < 0 ||
                edition.SelectedIndex > 1)
            {
                throw new InvalidOperationException(
                    "Select Business or Enterprise.");
            }

            if(architecture.SelectedIndex < 0 ||
                language.SelectedIndex < 0 ||
                language.SelectedIndex >=
                    languages.Length)
            {
                throw new InvalidOperationException(
                    "Select architecture and language.");
            }

            string product=
                edition.SelectedIndex==0
                    ? "O365BusinessRetail"
                    : "O365ProPlusRetail";

            string arch=
                architecture.SelectedIndex==0
                    ? "64"
                    : "32";

            string selectedLanguage=
                languages[language.SelectedIndex].Id;

            // For downloads with MatchOS, the file lists a fixed set: en-us, es-es and en-gb. In
            // every other case it lists only the selected ID, which for an offline install may
            // itself be MatchOS.
            string[] packageLanguages=
                downloadMode
                && selectedLanguage=="MatchOS"
                    ? new[]
                    {
                        "en-us",
                        "es-es",
                        "en-gb"
                    }
                    : new[]
                    {
                        selectedLanguage
                    };

            // CreateConfiguration builds the base document from the product, architecture, trimmed
            // path, languages, mode and fallback flag; offline mode adds exclusions afterwards.
            XDocument document=
                OfficeRepositoryService
                    .CreateConfiguration(
                        product,
                        arch,
                        officeRepository.Text.Trim(),
                        packageLanguages,
                        downloadMode,
                        officeCdnFallback.IsChecked==true);

            // App selection is checked only for offline installs, so a download configuration is
            // written even with every app unticked.
            if(!downloadMode)
            {
                if(!officeApps.Values.Any(
                    x=>x.IsChecked==true))
                {
                    throw new InvalidOperationException(
                        "Select at least one Office application.");
                }

                // Exclusions attach to Configuration/Add/Product. A document without that path is
                // rejected instead of being saved without its exclusions.
                XElement? productElement=
                    document.Root?
                        .Element("Add")?
                        .Element("Product");

                if(productElement is null)
                {
                    throw new InvalidOperationException(
                        "Missing product configuration.");
                }

                foreach(KeyValuePair<string, CheckBox> app in officeApps)
                {
                    if(app.Value.IsChecked!=true)
                    {
                        productElement.Add(
                            new XElement(
                                "ExcludeApp",
                                new XAttribute(
                                    "ID",
                                    app.Key)));
                    }
                }
            }

            // The suggested file name follows the mode and architecture, for example
            // "Microsoft365-OfflineInstall-x64.xml".
            SaveFileDialog dialog=new()
            {
                Filter="Office configuration (*.xml)|*.xml",
                FileName=
                    "Microsoft365-"
                    + (downloadMode
                        ? "RepositoryDownload"
                        : "OfflineInstall")
                    + "-x"
                    + arch
                    + ".xml",
                OverwritePrompt=true
            };

            if(dialog.ShowDialog(this)!=true)
            {
                return;
            }

            // Reloading the written file re-parses it. An unreadable result throws here, before
            // any success line is printed.
            document.Save(dialog.FileName);
            XDocument.Load(dialog.FileName);

            Append("[OK] Repository configuration generated.");
            Append("Product: "+product);
            Append("Architecture: "+arch);
            Append("Repository: "+officeRepository.Text);
            Append(
                "Languages: "
                + string.Join(
                    ", ",
                    packageLanguages));
            Append(
                "ODT mode: "
                + (downloadMode
                    ? "/download"
                    : "/configure"));
            Append(
                "Configuration: "
                + dialog.FileName);
            Append("Office installation executed: NO");

            if(!downloadMode)
            {
                Append(
                    "Verify all required installation and language files before deployment.");
            }
        }

        /// <summary>
        /// Runs the deployment tool against the repository folder, either downloading into it or
        /// installing from it. After a successful download it inspects the repository; after a
        /// successful install it detects Office. Both outcomes are recorded in history.
        /// </summary>
        private async Task RunRepositoryDeploymentAsync(
            bool downloadOnly)
        {
            // All three local flags are checked as well as the global manager, so this action
            // cannot overlap any other run in this window.
            if(installationBusy
                || inspectionBusy
                || acquisitionBusy
                || GlobalOperationManager.IsBusy)
            {
                return;
            }

            if(edition.SelectedIndex < 0 ||
                edition.SelectedIndex > 1)
            {
                MessageBox.Show(
                    this,
                    Local(
                        "Select Business or Enterprise.",
                        "Seleccione Business o Enterprise."));

                return;
            }

            if(language.SelectedIndex < 0 ||
                language.SelectedIndex >=
                    languages.Length ||
                architecture.SelectedIndex < 0)
            {
                return;
            }

            // App selection matters only for installs; a download-only run ignores the check
            // boxes.
            if(!downloadOnly &&
                !officeApps.Values.Any(
                    x=>x.IsChecked==true))
            {
                MessageBox.Show(
                    this,
                    Local(
                        "Select at least one Office application.",
                        "Seleccione al menos una aplicacion."));

                return;
            }

            string location=
                officeRepository.Text.Trim();

            // An empty or whitespace path stops the run before the file dialog opens.
            if(string.IsNullOrWhiteSpace(location))
            {
                MessageBox.Show(
                    this,
                    Local(
                        "Select a repository folder.",
                        "Seleccione una carpeta de repositorio."));

                return;
            }

            string product=
                edition.SelectedIndex==0
                    ? "O365BusinessRetail"
                    : "O365ProPlusRetail";

            string selectedLanguage=
                languages[language.SelectedIndex].Id;

            string arch=
                architecture.SelectedIndex==0
                    ? "64"
                    : "32";

            // CDN fallback is forced off for download-only runs, whatever the check box says.
            bool fallback=
                !downloadOnly
                && officeCdnFallback.IsChecked==true;

            // Downloads pass no exclusions. Installs pass the keys of unchecked apps, in the same
            // way as InstallMicrosoft365Async.
            string[] exclusions=
                downloadOnly
                    ? Array.Empty<string>()
                    : officeApps
                        .Where(x=>x.Value.IsChecked!=true)
                        .Select(x=>x.Key)
                        .ToArray();

            OpenFileDialog dialog=new()
            {
                Title=Local(
                    "Select official extracted ODT",
                    "Seleccione el ODT oficial"),
                Filter=
                    "Office Deployment Tool (setup.exe)|setup.exe",
                CheckFileExists=true,
                Multiselect=false
            };

            if(dialog.ShowDialog(this)!=true)
            {
                return;
            }

            string question=
                downloadOnly
                    ? Local(
                        "Download Office repository?",
                        "Descargar repositorio de Office?")
                    : Local(
                        "Install Office from this repository?",
                        "Instalar Office desde este repositorio?");

            // The description only affects the prompt: MatchOS downloads list the same three
            // languages that the download configuration writes. InstallAsync still receives the
            // selected ID.
            string sourceDescription=
                downloadOnly
                    && selectedLanguage=="MatchOS"
                    ? "en-us, en-gb, es-es"
                    : selectedLanguage;

            string message=
                question
                + "\n\nProduct: "
                + product
                + "\nArchitecture: "
                + arch
                + "-bit\nLanguages: "
                + sourceDescription
                + "\nRepository: "
                + location
                + "\nCDN language fallback: "
                + fallback
                + "\n\n"
                + (downloadOnly
                    ? Local(
                        "This may download several gigabytes and update files in the selected folder.",
                        "Puede descargar varios gigabytes y actualizar archivos en la carpeta.")
                    : Local(
                        "Existing Office installations will block deployment. A matching Microsoft licence is required.",
                        "Las instalaciones existentes bloquearan la operacion. Se requiere una licencia compatible."));

            if(MessageBox.Show(
                this,
                message,
                "ZENVALOR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)!=MessageBoxResult.Yes)
            {
                return;
            }

            using GlobalOperationManager.OperationLease? lease=
                GlobalOperationManager.TryAcquire(
                    "Office Repository Deployment");

            if(lease is null)
            {
                return;
            }

            installationBusy=true;
            IsEnabled=false;

            // This handler is attached here and removed in finally, on top of the installationBusy
            // closing guard that is also set for this run.
            CancelEventHandler block=(_,e)=>
            {
                e.Cancel=true;
            };

            Closing+=block;

            DateTime started=DateTime.UtcNow;
            int? exitCode=null;
            string result="Failed";

            try
            {
                Append("------------------------------");
                Append(
                    downloadOnly
                    ? "OFFICE REPOSITORY DOWNLOAD"
                    : "OFFICE REPOSITORY INSTALLATION");

                IProgress<string> progress=
                    new Progress<string>(
                        message=>Append(message));

                // This is the extended InstallAsync call: it adds the repository path, the
                // download flag and the fallback flag to the arguments used by the online install.
                int code=await Task.Run(()=>
                    Microsoft365DeploymentService
                        .InstallAsync(
                            dialog.FileName,
                            product,
                            arch,
                            selectedLanguage,
                            exclusions,
                            progress,
                            location,
                            downloadOnly,
                            fallback));

                exitCode=code;
                result=code==0
                    ? "ODT completed - verification required"
                    : "Failed - review ODT exit code";
                Append(result);

                // A download is followed by repository inspection and an install by Office
                // detection, and only when the exit code is 0.
                if(code==0 && downloadOnly)
                {
                    List<string> repositoryResult=
                        await Task.Run(()=>
                            OfficeRepositoryService
                                .InspectRepository(location));

                    foreach(string detail in repositoryResult)
                    {
                        Append(detail);
                    }

                    Append(
                        "Repository completeness requires validation.");
                }

                if(code==0 && !downloadOnly)
                {
                    OfficeDetectionResult detection=
                        await Task.Run(
                            Microsoft365DeploymentService.DetectOffice);

                    foreach(string detail in detection.Details)
                    {
                        Append(detail);
                    }

                    Append(
                        "Verify Office applications and licensed activation.");
                }
            }
            catch(System.ComponentModel.Win32Exception ex)
                when(ex.NativeErrorCode==1223)
            {
                // As in InstallMicrosoft365Async, native error 1223 is recorded as "Cancelled".
                result="Cancelled";
                Append(result);
            }
            catch(Exception ex)
            {
                Append("[ERROR] "+ex.Message);
            }
            finally
            {
                try
                {
                    if(!OperationHistoryService.Record(
                        product,
                        downloadOnly
                            ? "Office Repository Download"
                            : "Office Repository Installation",
                        "Office Deployment Tool",
                        result,
                        started,
                        exitCode,
                        out string historyError))
                    {
                        Append("[HISTORY] "+historyError);
                    }
                }
                catch(Exception historyEx)
                {
                    Append("[HISTORY] "+historyEx.Message);
                }

                // The handler is removed before the flag is cleared, so both closing guards are
                // released within this one finally block.
                Closing-=block;
                installationBusy=false;
                IsEnabled=true;
            }
        }

        /// <summary>
        /// Builds a standard online install configuration from the current selection and saves it
        /// where the user chooses. Every validation failure throws InvalidOperationException, which
        /// the AddButton handler reports.
        /// </summary>
        private void GenerateConfiguration()
        {
            if(edition.SelectedIndex < 0 ||
                edition.SelectedIndex > 1)
            {
                throw new InvalidOperationException(
                    "Select a supported business edition.");
            }

            if(language.SelectedIndex < 0 ||
                language.SelectedIndex >=
                    languages.Length)
            {
                throw new InvalidOperationException(
                    "Select an installation language.");
            }

            if(architecture.SelectedIndex < 0)
            {
                throw new InvalidOperationException(
                    "Select an architecture.");
            }

            string product=
                edition.SelectedIndex == 0
                    ? "O365BusinessRetail"
                    : "O365ProPlusRetail";

            string selectedLanguage=
                languages[language.SelectedIndex].Id;

            string arch=
                architecture.SelectedIndex == 0
                    ? "64"
                    : "32";

            // Only this generator refuses 64-bit Office on a 32-bit OS.
            if(arch=="64" &&
                !Environment.Is64BitOperatingSystem)
            {
                throw new InvalidOperationException(
                    "64-bit Office requires a 64-bit OS.");
            }

            if(!officeApps.Values.Any(
                x=>x.IsChecked==true))
            {
                throw new InvalidOperationException(
                    "Select at least one Office application.");
            }

            XElement languageElement=
                new("Language",
                    new XAttribute("ID",
                    selectedLanguage));

            // MatchOS gets an en-us fallback attribute; explicit language IDs are written without
            // a fallback.
            if(selectedLanguage=="MatchOS")
            {
                languageElement.Add(
                    new XAttribute(
                        "Fallback",
                        "en-us"));
            }

            XElement productElement=
                new("Product",
                    new XAttribute("ID",product),
                    languageElement);

            foreach(KeyValuePair<string,CheckBox> app in officeApps)
            {
                if(app.Value.IsChecked!=true)
                {
                    productElement.Add(
                        new XElement(
                            "ExcludeApp",
                            new XAttribute(
                                "ID",
                                app.Key)));
                }
            }

            // The resulting layout is Configuration containing Add (client edition, Current
            // channel, Product with Language and ExcludeApp entries), a full Display level with
            // the EULA not pre-accepted, updates enabled, and FORCEAPPSHUTDOWN set to FALSE.
            XDocument document=new(
                new XElement(
                    "Configuration",

                    new XElement(
                        "Add",
                        new XAttribute(
                            "OfficeClientEdition",
                            arch),
                        new XAttribute(
                            "Channel",
                            "Current"),
                        productElement),

                    new XElement(
                        "Display",
                        new XAttribute(
                            "Level",
                            "Full"),
                        new XAttribute(
                            "AcceptEULA",
                            "FALSE")),

                    new XElement(
                        "Updates",
                        new XAttribute(
                            "Enabled",
                            "TRUE")),

                    new XElement(
                        "Property",
                        new XAttribute(
                            "Name",
                            "FORCEAPPSHUTDOWN"),
                        new XAttribute(
                            "Value",
                            "FALSE"))));

            // The suggested name combines edition, architecture and language, for example
            // "Microsoft365-Business-x64-en-us.xml".
            SaveFileDialog dialog=new()
            {
                Filter="Office configuration (*.xml)|*.xml",
                FileName=
                    "Microsoft365-" +
                    (edition.SelectedIndex==0
                        ? "Business"
                        : "Enterprise") +
                    "-x" +
                    arch +
                    "-" +
                    selectedLanguage +
                    ".xml",
                OverwritePrompt=true
            };

            if(dialog.ShowDialog(this)!=true)
            {
                return;
            }

            document.Save(dialog.FileName);

            // Re-parsing the saved file makes a write that produced unreadable XML throw before
            // any success line is logged.
            XDocument.Load(dialog.FileName);

            Append("[OK] Configuration generated.");
            Append("Product: " + product);
            Append("Architecture: " + arch + "-bit");
            Append("Language: " + selectedLanguage);
            Append("File: " + dialog.FileName);
            Append("Office installation executed: NO");
            Append("Activation: Genuine Microsoft licence");
        }
    }
}
