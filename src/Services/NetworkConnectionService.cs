/*
 * Tests whether a saved network share can be reached: the path must pass
 * NetworkRepositoryStore.IsValidNetworkPath, and then the share must list within ten seconds.
 * Messages follow the current language; the elapsed time is measured around the whole test.
 */
using System.Diagnostics;
using System.IO;
using ValsaNex.Models;
using ValsaNex.Repositories;

namespace ValsaNex.Services;

public static class NetworkConnectionService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static string Local(string en, string es) =>
        LanguageService.CurrentLanguage == "es" ? es : en;

    public static async Task<NetworkConnectionResult> TestAsync(string path)
    {
        var watch = Stopwatch.StartNew();
        var result = new NetworkConnectionResult();

        if (!NetworkRepositoryStore.IsValidNetworkPath(path))
            result.Message = Local("Invalid network path.", "Ruta de red no valida.");
        else
        {
            try
            {
                // Listing one entry proves read access, not just that the name resolves.
                var probe = Task.Run(() => Directory.EnumerateFileSystemEntries(path.Trim()).Take(1).Count());
                await probe.WaitAsync(Timeout);
                result.Available = true;
                result.Message = Local("Network repository available.", "Repositorio de red disponible.");
            }
            catch (TimeoutException)
            {
                result.Message = Local("The network repository did not respond.", "El repositorio de red no respondio.");
            }
            catch (Exception ex)
            {
                result.Message = Local("Network repository unavailable: ", "Repositorio de red no disponible: ") + ex.Message;
            }
        }

        result.ResponseMilliseconds = watch.ElapsedMilliseconds;
        return result;
    }
}
