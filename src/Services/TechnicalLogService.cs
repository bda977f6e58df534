/*
 * Appends the raw, timestamped messages of the installers and deployments to a daily technical log
 * under the application's Logs folder. A failed write throws, so each caller decides how to warn.
 */
namespace ValsaNex.Services;

public static class TechnicalLogService
{
    private static readonly object Sync = new();

    public static string LogFile =>
        Path.Combine(ApplicationStorageService.LogsDirectory, $"technical-{DateTime.Now:yyyyMMdd}.log");

    public static void Write(string message)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(ApplicationStorageService.LogsDirectory);
            File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
    }
}
