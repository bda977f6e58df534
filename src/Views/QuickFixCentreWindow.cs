/*
 * The quick fix centre: the Windows file and image repairs, the network information report and
 * the Windows utilities most often needed for a quick fix, in the shared action window.
 */
namespace ValsaNex.Views;

public sealed class QuickFixCentreWindow : ToolActionsWindow
{
    public QuickFixCentreWindow()
        : base(Local("Advanced Quick Fix Centre", "Centro avanzado de reparacion"),
               Local("Windows diagnostics and repairs", "Diagnostico y reparacion de Windows"),
               new ToolAction[]
               {
                   new(Local("SFC Verification", "Verificacion SFC"), ActionKind.Repair, "SfcVerify"),
                   new(Local("SFC Repair", "Reparacion SFC"), ActionKind.Repair, "SfcRepair", true),
                   new("DISM CheckHealth", ActionKind.Repair, "DismCheck"),
                   new("DISM RestoreHealth", ActionKind.Repair, "DismRepair", true),
                   new(Local("Network Information", "Informacion de red"), ActionKind.Diagnostic, "NetworkInfo"),
                   new(Local("Windows Security", "Seguridad de Windows"), ActionKind.Tool, "WindowsSecurity"),
                   new(Local("Windows Services", "Servicios de Windows"), ActionKind.Tool, "Services"),
                   new(Local("Device Manager", "Administrador de dispositivos"), ActionKind.Tool, "DeviceManager"),
                   new(Local("Task Manager", "Administrador de tareas"), ActionKind.Tool, "TaskManager")
               })
    {
    }
}
