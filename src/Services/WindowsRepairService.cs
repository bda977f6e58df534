/*
 * Runs the Windows maintenance commands behind the repair window: SFC, DISM, an online CHKDSK scan
 * of the system drive and the powercfg battery report. Each operation key maps to one executable
 * under the system directory with fixed arguments; every output line is reported as it arrives
 * and the exit code is returned. IsAdministrator tells whether the process runs elevated.
 * RunProcessAsync is the child-process runner that the technician and network services share.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace ValsaNex.Services;

public static class WindowsRepairService
{
    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The full path of a program in the Windows system directory, so no search of PATH or the
    /// working directory takes place.
    /// </summary>
    internal static string SystemExecutable(string file) => Path.Combine(Environment.SystemDirectory, file);

    internal static string PowerShell() => SystemExecutable(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"));

    /// <summary>
    /// The executable and arguments for an operation key. The battery report needs the output
    /// path chosen by the user; CHKDSK scans the drive that holds Windows without taking it offline.
    /// </summary>
    internal static (string FileName, string[] Arguments) BuildCommand(string operation, string? batteryPath)
    {
        string systemDrive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\', '/');
        return operation switch
        {
            "SfcVerify" => (SystemExecutable("sfc.exe"), new[] { "/verifyonly" }),
            "SfcRepair" => (SystemExecutable("sfc.exe"), new[] { "/scannow" }),
            "DismCheck" => (SystemExecutable("dism.exe"), new[] { "/Online", "/Cleanup-Image", "/CheckHealth" }),
            "DismScan" => (SystemExecutable("dism.exe"), new[] { "/Online", "/Cleanup-Image", "/ScanHealth" }),
            "DismRepair" => (SystemExecutable("dism.exe"), new[] { "/Online", "/Cleanup-Image", "/RestoreHealth" }),
            "DiskScan" => (SystemExecutable("chkdsk.exe"), new[] { systemDrive, "/scan" }),
            "BatteryReport" when !string.IsNullOrWhiteSpace(batteryPath) =>
                (SystemExecutable("powercfg.exe"), new[] { "/batteryreport", "/output", batteryPath }),
            "BatteryReport" => throw new ArgumentException("A battery report destination is required."),
            _ => throw new ArgumentException("Unsupported maintenance operation: " + operation)
        };
    }

    public static async Task<int> RunAsync(string operation, IProgress<string> progress, string? batteryPath)
    {
        var (fileName, arguments) = BuildCommand(operation, batteryPath);
        progress.Report("> " + Path.GetFileName(fileName) + " " + string.Join(" ", arguments));
        var (exitCode, _) = await RunProcessAsync(fileName, arguments, progress, CancellationToken.None);
        return exitCode;
    }

    /// <summary>
    /// Runs a program with each argument passed on its own, reports non-blank lines of both
    /// streams as they arrive and returns the exit code with everything printed. Cancellation
    /// kills the process tree and throws.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)> RunProcessAsync(string fileName, IEnumerable<string> arguments, IProgress<string>? progress, CancellationToken token, Encoding? outputEncoding = null)
    {
        token.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = outputEncoding,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        var output = new StringBuilder();
        using var process = new Process { StartInfo = info };
        DataReceivedEventHandler received = (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            if (!string.IsNullOrWhiteSpace(e.Data)) progress?.Report(e.Data);
        };
        process.OutputDataReceived += received;
        process.ErrorDataReceived += received;

        if (!process.Start()) throw new InvalidOperationException("Unable to start " + Path.GetFileName(fileName) + ".");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }
}
