/*
 * The data recovery, backup and cloning, and disk management centres: the storage information
 * report, the CHKDSK scan of the system drive and the Disk Management console, chosen by the mode
 * MainWindow passes ("Recovery", "Backup" or "Disk"), in the shared action window.
 */
using System;

namespace ValsaNex.Views;

public sealed class StorageToolsWindow : ToolActionsWindow
{
    /// <summary>
    /// The base call needs title, description and actions computed from one argument. This
    /// constructor chains to the private one, and Describe returns all three from a single mode
    /// lookup as a tuple.
    /// </summary>
    public StorageToolsWindow(string mode)
        : this(Describe(mode))
    {
    }

    private StorageToolsWindow((string Title, string Description, ToolAction[] Actions) centre)
        : base(centre.Title, centre.Description, centre.Actions)
    {
    }

    /// <summary>
    /// The three actions are built once and picked per mode, and array order becomes button order.
    /// Recovery lists the CHKDSK scan first, Backup leaves it out and Disk puts it second. An
    /// unknown mode throws ArgumentException before any window is built.
    /// </summary>
    private static (string, string, ToolAction[]) Describe(string mode)
    {
        var storage = new ToolAction(Local("Storage Information", "Informacion de discos"), ActionKind.Diagnostic, "DiskInfo");
        // This is the only action here with Confirm set, so the scan alone asks before running.
        var scan = new ToolAction(Local("CHKDSK Scan", "Analisis CHKDSK"), ActionKind.Repair, "DiskScan", true);
        var disks = new ToolAction(Local("Disk Management", "Administracion de discos"), ActionKind.Tool, "DiskManagement");
        return mode switch
        {
            "Recovery" => (Local("Data Recovery", "Recuperacion de datos"),
                Local("Check the system drive for file system errors and review the disks before recovering data.",
                      "Compruebe errores del sistema de archivos y revise los discos antes de recuperar datos."),
                new[] { scan, storage, disks }),
            "Backup" => (Local("Backup and Cloning", "Copias de seguridad y clonacion"),
                Local("Review disks and volumes and prepare them in Disk Management before a backup or clone.",
                      "Revise discos y volumenes y preparelos en Administracion de discos antes de copiar o clonar."),
                new[] { storage, disks }),
            "Disk" => (Local("Disk Management Centre", "Centro de gestion de discos"),
                Local("Disk and volume information, file system checks and Disk Management.",
                      "Informacion de discos y volumenes, comprobacion del sistema de archivos y Administracion de discos."),
                new[] { storage, scan, disks }),
            _ => throw new ArgumentException("Unsupported storage centre: " + mode)
        };
    }
}
