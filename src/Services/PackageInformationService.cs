/*
 * Runs WinGet's show command for one exact identifier from the winget source, with interactivity
 * disabled, and returns the output beneath a fixed header giving the package name and identifier.
 * Standard error text and a nonzero exit code are appended rather than thrown, so once WinGet has
 * started, the caller gets text.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class PackageInformationService
{
    public static async Task<string> GetInformationAsync(SoftwarePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (string.IsNullOrWhiteSpace(package.PackageId))
        {
            throw new ArgumentException("Package identifier is required.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = await WinGetResolverService.ResolveAsync(),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        var arguments = new[]
        {
            "show",
            "--id", package.PackageId,
            "--exact",
            "--source", "winget",
            "--disable-interactivity"
        };

        foreach (var arg in arguments)
        {
            // Each entry becomes its own argument through ArgumentList, so an identifier
            // containing spaces stays a single argument.
            startInfo.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = startInfo };

        if (!process.Start())
        {
            throw new InvalidOperationException("Unable to start WinGet.");
        }

        // Both pipes are drained concurrently before waiting for exit, so neither buffer can fill
        // and stall WinGet.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();

        string rawOutput = await outputTask;
        string error = await errorTask;

        string formattedOutput =
            "ZENVALOR SOFTWARE INSTALLER PRO\n" +
            "Developed by Jordan Vale\n" +
            "-----------------------------------\n\n" +
            $"{SmartLoggerService.Local("Software", "Software")}: {package.Name}\n" +
            $"ID: {package.PackageId}\n" +
            $"{SmartLoggerService.Local("Source", "Origen")}: Microsoft WinGet\n\n" +
            rawOutput;

        if (!string.IsNullOrWhiteSpace(error))
        {
            formattedOutput += "\n" + error;
        }

        if (process.ExitCode != 0)
        {
            // The exit code is shown as unsigned hex, so -1 appears as 0xFFFFFFFF.
            formattedOutput += $"\nWinGet error: " +
                               $"0x{(uint)process.ExitCode:X8}";
        }

        return formattedOutput;
    }
}
