/*
 * Turns WinGet's raw output and exit codes into the short, translated lines of the standard log.
 * Classify groups the exit codes that OperationHistoryService names: success and the two restart
 * codes are installed, "already installed" and "no applicable update" are skipped, and every
 * other code is a failure.
 */
namespace ValsaNex.Services;

public static class SmartLoggerService
{
    private static readonly (string Marker, string English, string Spanish)[] Messages =
    [
        ("Found an existing package already installed", "Already installed.", "Ya está instalado."),
        ("Found ", "Package found: ", "Paquete encontrado: "),
        ("Downloading ", "Downloading the installer...", "Descargando el instalador..."),
        ("Successfully verified installer hash", "Installer hash verified.", "Hash del instalador verificado."),
        ("Starting package install", "Installing...", "Instalando..."),
        ("Successfully installed", "Installed successfully.", "Instalado correctamente."),
        ("No available upgrade found", "No update available.", "No hay actualizaciones disponibles."),
        ("No newer package versions are available", "No update available.", "No hay actualizaciones disponibles."),
        ("Installer failed with exit code", "The installer failed.", "El instalador ha fallado.")
    ];

    public static string Local(string en, string es)
        => LanguageService.CurrentLanguage == "es" ? es : en;

    /// <summary>
    /// WinGet redraws its spinner with carriage returns, so only the text after the last one is
    /// read. A "Found" line keeps the package it names; unknown lines pass through trimmed.
    /// </summary>
    public static string FormatMessage(string message)
    {
        string line = message.Split('\r')[^1].Trim();
        foreach (var (marker, english, spanish) in Messages)
        {
            if (!line.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                continue;
            return marker == "Found " ? Local(english, spanish) + line[marker.Length..] : Local(english, spanish);
        }
        return line;
    }

    public static string Preparing(string name)
        => Local($"Preparing {name}...", $"Preparando {name}...");

    public static InstallationOutcome Classify(int exitCode) => OperationHistoryService.GetInstallerStatus(exitCode) switch
    {
        "Successful" or "Restart required" or "Restart initiated" => InstallationOutcome.Installed,
        "Already installed" or "No applicable update" => InstallationOutcome.Skipped,
        _ => InstallationOutcome.Failed
    };

    public static string Result(string name, int exitCode) => Classify(exitCode) switch
    {
        InstallationOutcome.Installed when exitCode != 0 =>
            Local($"{name} installed. A restart is required.", $"{name} instalado. Se requiere reiniciar."),
        InstallationOutcome.Installed => Local($"{name} installed successfully.", $"{name} instalado correctamente."),
        InstallationOutcome.Skipped => Local($"{name} is already installed or up to date.", $"{name} ya está instalado o actualizado."),
        _ => Local($"{name} could not be installed (0x{(uint)exitCode:X8}).", $"{name} no se pudo instalar (0x{(uint)exitCode:X8}).")
    };

    public static string Summary(int installed, int skipped, int failed)
        => Local($"Installed: {installed} | Skipped: {skipped} | Failed: {failed}",
                 $"Instalados: {installed} | Omitidos: {skipped} | Errores: {failed}");
}
