/*
 * Backs the repository screen: the left-hand form builds one installer entry, and the grid on the
 * right lists the saved entries from CustomSoftwareRepository, sorted by name. Browse fills the
 * form from a chosen .exe or .msi and its SHA-256. Edit copies a grid row into the form and into
 * the editing fields, which Save then reads to choose between adding and updating and to carry
 * over values the form does not show. ClearEditor resets that state after a save, a delete or New.
 * Long actions set busy and disable the whole control so their handlers cannot overlap, and each
 * tool window opens modally and reloads the grid when it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;

namespace ValsaNex.Views;

public partial class RepositoryView:UserControl
{
    /// <summary>
    /// editingId is null while the form describes a new entry and holds the package Id while
    /// editing. busy guards the awaits in Browse and Save, and signatureVerificationRunning guards
    /// the signature check. IsBusy exposes only busy.
    /// </summary>
    string? editingId; bool busy, signatureVerificationRunning; public bool IsBusy=>busy;
    /// <summary>
    /// These are copied from the package under edit, either because the form has no boxes for them
    /// or because Save compares against them, and an update writes them back unchanged. For a new
    /// entry, editingDate is the UTC time the form was last reset or the view was built.
    /// </summary>
    string editingPath="",editingHash="",editingIconPath="",editingArchitecture="Any"; DateTime editingDate=DateTime.UtcNow;

    /// <summary>
    /// The labels are set in code, so ApplyLanguage runs here once, and because it is public it can
    /// be run again to relabel the view.
    /// </summary>
    public RepositoryView(){InitializeComponent();ApplyLanguage();}
    /// <summary>
    /// Any language other than "es" gives the English text.
    /// </summary>
    string Local(string en,string es)=>LanguageService.CurrentLanguage=="es"?es:en;
    public void ApplyLanguage()
    {
        NasManagementButton.Content=Local("NAS Management Centre","Centro de gestion NAS");
        DeploymentCentreButton.Content=Local("Unified Deployment Centre","Centro de despliegue unificado");
        VerifySignatureButton.Content=Local("Verify Digital Signature","Verificar firma digital");
        BulkImportButton.Content=Local("Bulk Software Import","Importación masiva de software");
        OfflineDeploymentButton.Content=Local("Offline Deployment Manager","Gestor de despliegue sin conexión");
        RepositorySubtitle.Text=Local("Manage local, USB and network installers.","Gestiona instaladores locales, USB y de red.");
        PathLabel.Text=Local("Installer location","Ubicación del instalador");
        BrowseButton.Content=Local("Browse","Examinar");
        NameLabel.Text=Local("Software name","Nombre del software");
        VersionLabel.Text=Local("Version","Versión");
        CategoryLabel.Text=Local("Category","Categoría");
        DescriptionLabel.Text=Local("Description","Descripción");
        ArgumentsLabel.Text=Local("Installer arguments","Argumentos del instalador");
        SilentBox.Content=Local("Silent installation preference","Preferencia de instalación silenciosa");
        AdminBox.Content=Local("Requires administrator privileges","Requiere permisos de administrador");
        NameColumn.Header=Local("Name","Nombre");VersionColumn.Header=Local("Version","Versión");
        TypeColumn.Header=Local("Type","Tipo");PathColumn.Header=Local("Location","Ubicación");
        // The count text is localised, so it is rebuilt along with the labels.
        UpdateCount();
    }
    void UpdateCount()
    {
        // Counts the grid's current items, so the number reflects the last RefreshRepository and
        // is 0 before the first load.
        int n=RepositoryGrid.Items.Count;
        PackageCount.Text=Local($"Saved packages: {n}",$"Paquetes guardados: {n}");
    }
    public void RefreshRepository()
    {
        try
        {
            // The list is sorted by Name and copied with ToList before binding. If loading fails,
            // the user sees a warning box and the grid keeps its previous contents.
            RepositoryGrid.ItemsSource=CustomSoftwareRepository.Load()
                .OrderBy(p=>p.Name).ToList();
            UpdateCount();
        }
        catch(Exception ex){ShowError(ex.Message);}
    }
    void ShowError(string message)=>MessageBox.Show(message,
        Local("Repository error","Error del repositorio"),MessageBoxButton.OK,MessageBoxImage.Warning);

    async void Browse_Click(object sender,RoutedEventArgs e)
    {
        // Returns at once while another Browse or Save is running.
        if(busy)return;
        var dialog=new OpenFileDialog{Title=Local("Select installer","Seleccionar instalador"),
            Filter="Windows installers (*.exe;*.msi)|*.exe;*.msi",CheckFileExists=true,Multiselect=false};
        if(dialog.ShowDialog()!=true)return;
        // The dialog is shown before busy is set, so cancelling it leaves the form untouched. The
        // control is disabled while the file is hashed so no other button can fire.
        string path=dialog.FileName;busy=true;IsEnabled=false;
        try
        {
            // The hash is computed before any box is updated, so a failure here keeps the previous
            // path and hash.
            string hash=await InstallerVerificationService.CalculateSHA256Async(path);
            InstallerPathBox.Text=path;HashBox.Text=hash;
            string name=Path.GetFileNameWithoutExtension(path),version="",publisher="";
            // Version resources are read only from .exe files. For an .msi, the name is the file
            // name without its extension, and version and publisher stay empty. For example,
            // C:\x\Setup.exe with ProductName "Foo" gives the name "Foo".
            if(Path.GetExtension(path).Equals(".exe",StringComparison.OrdinalIgnoreCase))
            {
                var info=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                if(!string.IsNullOrWhiteSpace(info.ProductName))name=info.ProductName;
                version=info.ProductVersion??"";publisher=info.CompanyName??"";
            }
            NameBox.Text=name;VersionBox.Text=version;PublisherBox.Text=publisher;
            RepositoryStatus.Text=Local("Installer selected. Review its details.","Instalador seleccionado. Revisa sus datos.");
        }
        catch(Exception ex){ShowError(ex.Message);}finally{busy=false;IsEnabled=true;}
    }
    async void Save_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        // A name and an installer path are the only required fields.
        if(string.IsNullOrWhiteSpace(NameBox.Text)||string.IsNullOrWhiteSpace(InstallerPathBox.Text))
        {
            ShowError(Local("A name and installer are required.","Se requiere un nombre y un instalador."));
            return;
        }
        busy=true;IsEnabled=false;
        try
        {
            string path=InstallerPathBox.Text.Trim(),hash=HashBox.Text.Trim();
            // This applies when an existing entry is edited, its path is unchanged (compared
            // case-insensitively), and the file no longer exists there. In that case the stored
            // hash is kept and no rehash is attempted.
            if(editingId!=null&&!File.Exists(path)
                &&string.Equals(path,editingPath,StringComparison.OrdinalIgnoreCase))
            {
                hash=editingHash;
            }
            else
            {
                // Otherwise the file is hashed again and must match the hash in the form, which
                // came from Browse or from the stored entry. A mismatch aborts the save with the
                // localised message.
                string current=await InstallerVerificationService.CalculateSHA256Async(path);
                if(!string.Equals(current,hash,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Local(
                        "The installer has changed. Review it before importing again.",
                        "El instalador ha cambiado. Revísalo antes de importarlo de nuevo."));
                hash=current;
            }
            // The category is the Tag of the selected item, or "Utilities" when nothing is
            // selected.
            string category=(CategoryBox.SelectedItem as System.Windows.Controls.ComboBoxItem)
                ?.Tag?.ToString()??"Utilities";
            // Id, IconPath, Architecture and DateAdded come from the editing fields. An update
            // therefore keeps them, while a new entry gets a fresh GUID, an empty icon path and
            // "Any". VerifyIntegrity is always set to true.
            var package=new CustomSoftwarePackage
            {Id=editingId??Guid.NewGuid().ToString(),Name=NameBox.Text.Trim(),
             Version=VersionBox.Text.Trim(),Publisher=PublisherBox.Text.Trim(),Category=category,
             Description=DescriptionBox.Text.Trim(),InstallerPath=path,
             InstallerType=InstallerVerificationService.GetInstallerType(path),
             SilentArguments=ArgumentsBox.Text.Trim(),
             SilentInstallation=SilentBox.IsChecked==true,RequiresAdministrator=AdminBox.IsChecked==true,
             VerifyIntegrity=true,SHA256=hash,IconPath=editingIconPath,Architecture=editingArchitecture,
             DateAdded=editingDate};
            if(editingId==null)CustomSoftwareRepository.Add(package);
            else CustomSoftwareRepository.Update(package);
            // The form is cleared before the grid reloads, so the next Save creates a new entry.
            ClearEditor();RefreshRepository();
            RepositoryStatus.Text=Local("Software saved successfully.","Software guardado correctamente.");
        }
        catch(Exception ex){ShowError(ex.Message);}finally{busy=false;IsEnabled=true;}
    }
    void Edit_Click(object sender,RoutedEventArgs e)
    {
        if(RepositoryGrid.SelectedItem is not CustomSoftwarePackage p)
        {
            ShowError(Local("Select a package first.","Selecciona un paquete primero."));return;
        }
        // Storing these makes the next Save an update of this Id and lets it fall back to the
        // stored hash.
        editingId=p.Id;editingPath=p.InstallerPath;editingHash=p.SHA256;
        editingIconPath=p.IconPath;editingArchitecture=p.Architecture;editingDate=p.DateAdded;
        NameBox.Text=p.Name;VersionBox.Text=p.Version;PublisherBox.Text=p.Publisher;
        InstallerPathBox.Text=p.InstallerPath;DescriptionBox.Text=p.Description;
        ArgumentsBox.Text=p.SilentArguments;HashBox.Text=p.SHA256;
        SilentBox.IsChecked=p.SilentInstallation;AdminBox.IsChecked=p.RequiresAdministrator;
        // The category resets to the first item and then moves to the item whose Tag equals the
        // stored Category. A category not in the list stays on Utilities.
        CategoryBox.SelectedIndex=0;
        foreach(System.Windows.Controls.ComboBoxItem item in CategoryBox.Items)
            if(item.Tag?.ToString()==p.Category){CategoryBox.SelectedItem=item;break;}
        RepositoryStatus.Text=Local("Editing existing package.","Editando paquete existente.");
    }
    void Delete_Click(object sender,RoutedEventArgs e)
    {
        if(RepositoryGrid.SelectedItem is not CustomSoftwarePackage p)
        {
            ShowError(Local("Select a package first.","Selecciona un paquete primero."));return;
        }
        // No is the default, and any answer other than Yes cancels. Only the repository entry is
        // removed.
        if(MessageBox.Show(Local($"Remove {p.Name} from the repository?\nThe original installer will not be deleted.",
            $"¿Eliminar {p.Name} del repositorio?\nNo se borrará el instalador original."),
            Local("Confirm deletion","Confirmar eliminación"),MessageBoxButton.YesNo,
            MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        try
        {
            // The editor is cleared even if the deleted package was not the one being edited.
            CustomSoftwareRepository.Delete(p.Id);ClearEditor();RefreshRepository();
            RepositoryStatus.Text=Local("Package removed.","Paquete eliminado.");
        }
        catch(Exception ex){ShowError(ex.Message);}
    }
    void ClearEditor()
    {
        // Returns the form to new-entry state and stamps editingDate with a fresh UTC time.
        editingId=null;editingPath="";editingHash="";editingIconPath="";
        editingArchitecture="Any";editingDate=DateTime.UtcNow;
        InstallerPathBox.Clear();NameBox.Clear();VersionBox.Clear();PublisherBox.Clear();
        DescriptionBox.Clear();ArgumentsBox.Clear();HashBox.Clear();
        SilentBox.IsChecked=false;AdminBox.IsChecked=false;CategoryBox.SelectedIndex=0;
    }

    /// <summary>
    /// Opens the tool modally, owned by the host window when there is one, and reloads the grid
    /// after it closes.
    /// </summary>
    void OpenOfflineDeployment_Click(object sender, RoutedEventArgs e)
    {        if(IsBusy)
            return;
        try
        {
            var window=new OfflineDeploymentWindow();
            var owner=Window.GetWindow(this);
            if(owner!=null)
                window.Owner=owner;
            window.ShowDialog();
            RefreshRepository();
        }
        catch(Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as the offline tool: the window is modal and owned when possible, and the grid
    /// reloads afterwards.
    /// </summary>
    void OpenBulkImport_Click(object sender, RoutedEventArgs e)
    {        if(IsBusy)
            return;
        try
        {
            var window=new BulkImportWindow();
            var owner=Window.GetWindow(this);
            if(owner!=null)
                window.Owner=owner;
            window.ShowDialog();
            RefreshRepository();
        }
        catch(Exception ex)
        {
            ShowError(ex.Message);
        }
    }
    /// <summary>
    /// The global lease is taken first and released in the outer finally on every path, including
    /// each early return. A null lease means another operation holds it, and the user is told so.
    /// </summary>
    async void VerifySignature_Click(object sender,RoutedEventArgs e)
    {
        var globalOperationLease=GlobalOperationManager.TryAcquire(
            "Signature Verification");
        try
        {
            if(globalOperationLease==null)
            {
                MessageBox.Show(LanguageService.CurrentLanguage=="es"
                    ?"Hay otra operacion en curso."
                    :"Another operation is currently running.");
                return;
            }

            // These local guards are checked after the lease is acquired, and returning here still
            // releases it.
            if(IsBusy||signatureVerificationRunning)
                return;

            object? selected=RepositoryGrid.SelectedItem;
            if(selected is not CustomSoftwarePackage package)
            {
                MessageBox.Show(Local(
                    "Select a software package first.",
                    "Selecciona un paquete primero."));
                return;
            }

            // Disables the control for the await. The inner finally re-enables it whether
            // verification succeeds or throws.
            signatureVerificationRunning=true;
            IsEnabled=false;

            try
            {
                SignatureVerificationResult result=
                    await SignatureVerificationService.VerifyAsync(
                        package.InstallerPath);

                var window=new SecurityInformationWindow(package,result);
                Window? owner=Window.GetWindow(this);
                // The result window is shown only when the host window exists and is visible;
                // otherwise the result is not displayed.
                if(owner!=null&&owner.IsVisible)
                {
                    window.Owner=owner;
                    window.ShowDialog();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                signatureVerificationRunning=false;
                IsEnabled=true;
            }
        }
        finally
        {
            globalOperationLease?.Dispose();
        }
    }

    void OpenDeploymentCentre_Click(object sender,RoutedEventArgs e)
    {
        // The button does nothing while this view is busy, a signature check runs, or
        // UnifiedDeploymentService reports a run.
        if(IsBusy||
            signatureVerificationRunning||
            UnifiedDeploymentService.IsRunning)
        {
            return;
        }

        try
        {
            Window? parent=Window.GetWindow(this);
            // A visible host window is required because the deployment window is always given an
            // owner.
            if(parent==null||!parent.IsVisible)
                return;

            var window=new DeploymentCentreWindow
            {
                Owner=parent
            };

            window.ShowDialog();
            RefreshRepository();
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    void OpenNasManagement_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The button is also blocked while GlobalOperationManager reports an operation in
        // progress.
        if(IsBusy||GlobalOperationManager.IsBusy)
            return;

        try
        {
            Window? parent=Window.GetWindow(this);
            if(parent==null||!parent.IsVisible)
                return;

            var window=new NetworkRepositoryWindow
            {
                Owner=parent
            };

            window.ShowDialog();
            RefreshRepository();
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// New discards any edit in progress and clears the status line.
    /// </summary>
    void New_Click(object sender,RoutedEventArgs e){ClearEditor();RepositoryStatus.Text="";}
    void Refresh_Click(object sender,RoutedEventArgs e)=>RefreshRepository();
}
