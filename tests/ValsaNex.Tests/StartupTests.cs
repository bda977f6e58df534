/*
 * Checks the startup services against real shared state: the settings file in the Data folder
 * under the application base directory, the history file, and the process-wide operation lock.
 * Because the files persist between runs, assertions read back exactly what was just written or
 * filter history by a unique name.
 */
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class StartupTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBackWithTheLanguage()
    {
        ApplicationStorageService.Initialize();
        // Two saves in a row, so the later en value is the one read back and a .backup copy sits
        // next to the settings file.
        ApplicationSettingsService.Save(new ApplicationSettings { Language = "es", StartMaximized = true });
        ApplicationSettingsService.Save(new ApplicationSettings { Language = "en", StartMaximized = true });

        ApplicationSettings loaded = ApplicationSettingsService.Load();

        Assert.Equal("en", loaded.Language);
        Assert.True(loaded.StartMaximized);
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "Data"), ApplicationSettingsService.SettingsFile);
        Assert.True(File.Exists(ApplicationSettingsService.SettingsFile + ".backup"));
    }

    [Fact]
    public void SettingsWithAnUnknownLanguageOrVersionAreRefused()
    {
        // fr is outside the accepted languages and SchemaVersion 2 is refused when resolving the
        // language; both surface as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ApplicationSettingsService.Save(new ApplicationSettings { Language = "fr" }));
        Assert.Throws<InvalidDataException>(() => ApplicationSettingsService.GetEffectiveLanguage(new ApplicationSettings { SchemaVersion = 2 }));
        Assert.Equal("es", ApplicationSettingsService.GetEffectiveLanguage(new ApplicationSettings { Language = "es" }));
    }

    [Fact]
    public void HistoryEntryIsRecordedAndReadBackNewestFirstSkippingBadLines()
    {
        string name = "Test " + Guid.NewGuid().ToString("N");
        Assert.True(OperationHistoryService.Record(name + " first", "Install", "Tests", "Successful", DateTime.Now, 0, out string error), error);
        // A malformed line and a JSON null go between the two records; Load skips both and reports
        // a warning for each instead of failing.
        File.AppendAllText(OperationHistoryRepository.HistoryFile, "{not json" + Environment.NewLine + "null" + Environment.NewLine);
        Assert.True(OperationHistoryService.Record(name + " second", "Install", "Tests", "Failed", DateTime.Now, -1, out error), error);

        var warnings = new List<string>();
        var mine = OperationHistoryRepository.Load(warnings).Where(e => e.Name.StartsWith(name)).ToList();

        Assert.Equal(new[] { name + " second", name + " first" }, mine.Select(e => e.Name));
        // Exit code -1 is displayed as its 32-bit unsigned hex form, 0xFFFFFFFF.
        Assert.Equal("0xFFFFFFFF", mine[0].ExitCodeDisplay);
        Assert.Contains(warnings, w => w.StartsWith("Invalid history record at line"));
        Assert.Contains("Empty history record.", warnings);
        // An empty name is refused by returning false, not by throwing.
        Assert.False(OperationHistoryService.Record("", "Install", "Tests", "Failed", DateTime.Now, null, out error));
    }

    [Fact]
    public void SecondOperationIsRefusedUntilTheFirstLeaseIsDisposed()
    {
        GlobalOperationManager.OperationLease? first = GlobalOperationManager.TryAcquire("First");
        Assert.NotNull(first);
        Assert.True(GlobalOperationManager.IsBusy);
        Assert.Null(GlobalOperationManager.TryAcquire("Second"));

        // Disposing the first lease frees the lock for Second; disposing it again afterwards
        // leaves IsBusy true, so a repeated Dispose does not release the newer lease.
        first!.Dispose();
        using var second = GlobalOperationManager.TryAcquire("Second");
        first.Dispose();

        Assert.NotNull(second);
        Assert.True(GlobalOperationManager.IsBusy);
    }
}
