/*
 * A catalogue package bound to the user interface. Name, id, category and publisher are plain
 * properties, while install status, installed version and selection raise PropertyChanged so bound
 * views refresh. The status text, status colour and version text are recomputed on every read from
 * the current state and language. For that reason the setters also announce these dependent names,
 * and RefreshLanguage announces the text properties again after a language switch.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValsaNex.Services;

namespace ValsaNex.Models;

public enum SoftwareInstallStatus
{
    Unknown,
    Available,
    Installed,
    UpdateAvailable
}

public class SoftwarePackage : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string Category { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string IconPath => SoftwareIconService.GetIconPath(PackageId);
    public string Source { get; set; } = "WinGet";
    private SoftwareInstallStatus installStatus;

    public SoftwareInstallStatus InstallStatus
    {
        get => installStatus;
        set
        {
            // Assigning the same status returns early and raises nothing; InstalledVersion has no
            // such check, so setting the same version still notifies.
            if (installStatus == value)
                return;

            installStatus = value;
            OnPropertyChanged();
            // StatusText and StatusColor have no setters, so without these notifications bound
            // views would keep showing the old text and colour.
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
        }
    }

    private string installedVersion = "";
    public string InstalledVersion
    {
        get => installedVersion;
        set
        {
            installedVersion = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(VersionText));
        }
    }

    /// <summary>
    /// An empty or whitespace-only version gives an empty string rather than a bare label.
    /// </summary>
    public string VersionText =>
        string.IsNullOrWhiteSpace(InstalledVersion) ? "" : Local("Version: ", "Versión: ") + InstalledVersion;

    public string StatusText => InstallStatus switch
    {
        SoftwareInstallStatus.Installed => Local("Installed", "Instalado"),
        SoftwareInstallStatus.Available => Local("Not detected", "No detectado"),
        SoftwareInstallStatus.UpdateAvailable => Local("Update available", "Actualización disponible"),
        _ => Local("Status unknown", "Estado desconocido")
    };

    /// <summary>
    /// Unknown and any unlisted value share the last fallback colour.
    /// </summary>
    public string StatusColor => InstallStatus switch
    {
        SoftwareInstallStatus.Installed => "#70D6A4",
        SoftwareInstallStatus.UpdateAvailable => "#E5BC66",
        SoftwareInstallStatus.Available => "#AAB5C5",
        _ => "#8494A8"
    };

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
                return;

            isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns Spanish only when the current language is exactly "es"; any other value gives
    /// English.
    /// </summary>
    private static string Local(string en, string es)
        => ValsaNex.Services.LanguageService.CurrentLanguage == "es" ? es : en;

    /// <summary>
    /// StatusColor does not depend on language, so it is not raised here.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(VersionText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new(propertyName));
}
