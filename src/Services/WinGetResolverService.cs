/*
 * Finds the WinGet executable and runs it. The per-user app execution alias is tried first, then
 * every folder on PATH; when neither holds winget.exe the bare name is left for the system to
 * resolve. ReadTable reads the column tables that WinGet prints for list and upgrade.
 */
using System.Text;

namespace ValsaNex.Services;

public static class WinGetResolverService
{
    /// <summary>
    /// The exit code WinGet gives when no installed package matches.
    /// </summary>
    internal const int NoPackageFound = unchecked((int)0x8A150014);

    public static Task<string> ResolveAsync()
    {
        var folders = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps")
        };
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        string? found = folders.Select(folder => Path.Combine(folder, "winget.exe")).FirstOrDefault(File.Exists);
        return Task.FromResult(found ?? "winget");
    }

    /// <summary>
    /// Runs WinGet with each argument passed on its own and returns its exit code and everything
    /// it printed; non-blank lines are also reported as they arrive.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)> RunAsync(IProgress<string>? progress, params string[] arguments) =>
        await WindowsRepairService.RunProcessAsync(await ResolveAsync(), arguments, progress, CancellationToken.None, Encoding.UTF8);

    /// <summary>
    /// Each table is a header line, a line of dashes and the rows beneath it, up to a blank line.
    /// Columns start where a header word starts, so translated headers read the same way; every
    /// row has one cell per header word.
    /// </summary>
    internal static List<string[]> ReadTable(string output)
    {
        string[] lines = output.Replace("\r\n", "\n").Split('\n').Select(line => line.Split('\r')[^1]).ToArray();
        var rows = new List<string[]>();
        for (int i = 1; i < lines.Length; i++)
        {
            string rule = lines[i].Trim();
            if (rule.Length < 3 || rule.Any(c => c != '-'))
                continue;

            string header = lines[i - 1];
            int[] starts = Enumerable.Range(0, header.Length)
                .Where(p => header[p] != ' ' && (p == 0 || header[p - 1] == ' '))
                .ToArray();
            for (i++; i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]); i++)
            {
                string line = lines[i];
                rows.Add(starts.Select((start, c) =>
                {
                    int end = c + 1 < starts.Length ? Math.Min(starts[c + 1], line.Length) : line.Length;
                    return start < end ? line[start..end].Trim() : "";
                }).ToArray());
            }
        }
        return rows;
    }
}
