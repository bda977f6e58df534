/*
 * Tests the custom software repository, deployment runs, deployment profiles, signature parsing
 * and network share checks. The repository and profile tests work on the stored data and remove
 * what they add. The portable-path test overwrites the repository file directly and restores its
 * earlier content in a finally block. Deployment runs report status through InlineProgress, which
 * calls back at once, so the status list is complete when the assertions run.
 */
using ValsaNex.Models;
using ValsaNex.Repositories;
using ValsaNex.Services;
using Xunit;

namespace ValsaNex.Tests;

public class DeploymentTests
{
    [Fact]
    public void RepositoryKeepsAddedPackagesThroughUpdateAndDelete()
    {
        // Both installer paths are absolute, under the temp folder, and end in installer
        // extensions.
        var first = new CustomSoftwarePackage { Name = "Tool A", InstallerPath = Path.Combine(Path.GetTempPath(), "Installers", "a.msi") };
        var second = new CustomSoftwarePackage { Name = "Tool B", InstallerPath = Path.Combine(Path.GetTempPath(), "Installers", "b.exe") };
        CustomSoftwareRepository.Add(first);
        CustomSoftwareRepository.Add(second);

        first.Version = "2.0";
        CustomSoftwareRepository.Update(first);
        CustomSoftwareRepository.Delete(second.Id);

        // Filtering by the two ids keeps other stored packages from affecting the count.
        var stored = CustomSoftwareRepository.Load().Where(p => p.Id == first.Id || p.Id == second.Id).ToList();
        Assert.Equal("2.0", Assert.Single(stored).Version);
        Assert.Equal(first.InstallerPath, stored[0].InstallerPath);
        // Updating an id that has been deleted throws InvalidOperationException. The last Delete
        // removes what the test added.
        Assert.Throws<InvalidOperationException>(() => CustomSoftwareRepository.Update(second));
        CustomSoftwareRepository.Delete(first.Id);
    }

    [Fact]
    public void RepositoryRefusesUnusableInstallerPathsAndResolvesPortableOnes()
    {
        // A bare relative file name and a non-installer extension are both refused on Add.
        Assert.Throws<InvalidDataException>(() => CustomSoftwareRepository.Add(new CustomSoftwarePackage { InstallerPath = "setup.exe" }));
        Assert.Throws<InvalidDataException>(() => CustomSoftwareRepository.Add(new CustomSoftwarePackage { InstallerPath = Path.Combine(Path.GetTempPath(), "notes.txt") }));

        var file = Path.Combine(ApplicationStorageService.DataRoot, "Repository", "custom-software.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The earlier content is kept, so the finally block can write it back, or delete the file
        // if the test created it.
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            // On load, a "portable:" path is turned into a fully qualified path under
            // PortablePathService.SoftwareDirectory.
            File.WriteAllText(file, "[{\"Id\":\"p\",\"InstallerPath\":\"portable:Tools/a.msi\"}]");
            var path = Assert.Single(CustomSoftwareRepository.Load()).InstallerPath;
            Assert.True(Path.IsPathFullyQualified(path));
            Assert.StartsWith(PortablePathService.SoftwareDirectory, path);

            // ".." segments that climb out of the portable folder make Load throw instead of
            // resolving the path.
            File.WriteAllText(file, "[{\"Id\":\"p\",\"InstallerPath\":\"portable:Tools/../../a.msi\"}]");
            Assert.Throws<InvalidDataException>(() => CustomSoftwareRepository.Load());
        }
        finally
        {
            if (saved is null) File.Delete(file);
            else File.WriteAllText(file, saved);
        }
    }

    [Fact]
    public async Task DeploymentRunSetsEachTaskFromItsServiceAndCancelsTheRest()
    {
        var tasks = new List<DeploymentTask>
        {
            new() { Name = "Unknown", Type = DeploymentType.OnlineInstallation, OnlinePackage = new SoftwarePackage { Name = "Unknown", PackageId = "Not.In.Catalogue" } },
            new() { Name = "Missing", Type = DeploymentType.OfflineInstallation, OfflinePackage = new CustomSoftwarePackage { Name = "Missing", InstallerPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi") } },
            new() { Name = "Silent", Type = DeploymentType.OfflineInstallation, OfflinePackage = new CustomSoftwarePackage { Name = "Silent", SilentInstallation = true } }
        };
        using var cancellation = new CancellationTokenSource();
        var status = new List<string>();
        var progress = new Progress<double>();

        // The first run gets the unknown online package and the missing installer. The token is
        // cancelled before the second run, so the third task ends Cancelled.
        var summary = await UnifiedDeploymentService.ExecuteAsync(tasks.Take(2).ToList(), new InlineProgress(status.Add), progress, cancellation.Token);
        cancellation.Cancel();
        var cancelled = await UnifiedDeploymentService.ExecuteAsync(tasks.Skip(2).ToList(), new InlineProgress(status.Add), progress, cancellation.Token);

        // Statuses are read from the task objects the runs were given. The online package outside
        // the catalogue fails with a message mentioning approval, and the missing installer is
        // Blocked.
        Assert.Equal(new[] { DeploymentStatus.Failed, DeploymentStatus.Blocked, DeploymentStatus.Cancelled }, tasks.Select(t => t.Status));
        Assert.Contains("approved", tasks[0].Message);
        // Progress reaches 100.0 once both tasks are handled, even though neither succeeded.
        Assert.Equal((1, 1, 100.0), (summary.Failed, summary.Blocked, summary.Progress));
        Assert.Equal(1, cancelled.Cancelled);
        // IsRunning is false again after ExecuteAsync returns, including after the cancelled run.
        Assert.False(UnifiedDeploymentService.IsRunning);
        Assert.Contains(status, line => line.StartsWith("[Blocked] Missing"));
    }

    [Fact]
    public void ProfilesAreSavedLoadedAndDeleted()
    {
        var profile = new DeploymentProfile { Name = "Office " + Guid.NewGuid(), OnlinePackageIds = { "Google.Chrome" }, OfflinePackageIds = { "local-1" } };
        DeploymentProfileStore.Save(profile);

        // Load returns the saved profile by id with the same DisplayName. A whitespace-only name
        // is refused with ArgumentException.
        var loaded = Assert.Single(DeploymentProfileStore.Load(), p => p.Id == profile.Id);
        Assert.Equal(profile.DisplayName, loaded.DisplayName);
        Assert.Throws<ArgumentException>(() => DeploymentProfileStore.Save(new DeploymentProfile { Name = " " }));

        DeploymentProfileStore.Delete(profile.Id);
        Assert.DoesNotContain(DeploymentProfileStore.Load(), p => p.Id == profile.Id);
    }

    [Fact]
    public async Task SignatureAndShareChecksReportWhatTheyFind()
    {
        // A Valid status means trusted. The CN value becomes the publisher, and a null thumbprint
        // comes back as "".
        var signed = SignatureVerificationService.Parse("setup.exe", "{\"Status\":\"Valid\",\"Subject\":\"CN=Contoso Ltd, O=Contoso, C=US\",\"Thumbprint\":null}");
        Assert.True(signed.IsTrusted);
        Assert.Equal(("Contoso Ltd", ""), (signed.Publisher, signed.Thumbprint));
        // A subject with no CN part is used whole as the publisher.
        Assert.Equal("O=Contoso", SignatureVerificationService.Parse("x", "{\"Subject\":\"O=Contoso\"}").Publisher);

        // A missing file gives a result with Status "Error" instead of an exception.
        var missing = await SignatureVerificationService.VerifyAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"));
        Assert.Equal("Error", missing.Status);

        // A text that is not a share path is reported as unavailable.
        var share = await NetworkConnectionService.TestAsync("not a share");
        Assert.False(share.Available);
    }

    /// <summary>
    /// Report calls the callback synchronously. A Progress&lt;string&gt; would post through the
    /// captured context and could run after the assertions.
    /// </summary>
    private sealed class InlineProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
