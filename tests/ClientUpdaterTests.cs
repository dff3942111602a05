/*
 * Checks ClientUpdater against the loopback site: a first install into an empty per-user folder,
 * starting the installed game, skipping the download when the version file already matches, and
 * that a refused package or an unknown channel leaves the installed copy and its version file as
 * they were. Install is the shared setup: it resets the site, publishes 1.0.0 and asserts that the
 * first run reaches the install branch.
 */
namespace SyraTra.Launcher.Tests;

public class ClientUpdaterTests
{
    /// <summary>
    /// Progress reports are dropped; these tests judge only the returned messages and the files on
    /// disk.
    /// </summary>
    private static readonly IProgress<UpdateProgress> Ignored = new Progress<UpdateProgress>();

    // The first check in a new per-user folder, as the form runs it: the site's 1.0.0 is installed.
    private static async Task<ClientUpdater> Install(string root)
    {
        TestSite.Reset();
        TestSite.Publish("client", "SyraTra-1.0.0.zip", "1.0.0", TestSite.GamePackage());
        var updater = new ClientUpdater(root);
        // This message is returned only after the folder swap and the version file write, so it
        // proves a full install.
        Assert.Equal("SyraTra 1.0.0 foi instalado.", await updater.UpdateAsync(Ignored, CancellationToken.None));
        Assert.True(updater.IsReady);
        return updater;
    }

    [Fact]
    public async Task InstallsTheGameAndPlaysIt()
    {
        string root = TestSite.NewFolder();
        using ClientUpdater updater = await Install(root);

        updater.Play();

        string started = Path.Combine(root, "Client", "started.txt");
        // The game creates the file before it writes the line, so the wait is for the whole line.
        TestSite.Pump(() => File.Exists(started) && File.ReadAllText(started).EndsWith(Environment.NewLine));
        Assert.Contains(Path.Combine(root, "Client"), File.ReadAllText(started));
    }

    [Fact]
    public async Task DownloadsOnlyANewVersion()
    {
        using ClientUpdater updater = await Install(TestSite.NewFolder());
        // Clearing the log after the install means the check below sees only requests made by the
        // second update.
        TestSite.Requests.Clear();

        Assert.Equal("SyraTra 1.0.0 está atualizado.", await updater.UpdateAsync(Ignored, CancellationToken.None));
        // A present SyraTra.exe and a version file equal to the manifest's version return before
        // ReadArtifact, so the zip is never fetched.
        Assert.False(TestSite.WasRequested("/updates/client/windows-x64/SyraTra-1.0.0.zip"));
        // Publish replaces the manifest, so the stored "1.0.0" no longer matches and a full
        // download runs.
        TestSite.Publish("client", "SyraTra-1.1.0.zip", "1.1.0", TestSite.GamePackage());
        Assert.Equal("SyraTra 1.1.0 foi instalado.", await updater.UpdateAsync(Ignored, CancellationToken.None));
    }

    [Fact]
    public async Task RefusedUpdatesLeaveTheInstalledGame()
    {
        string root = TestSite.NewFolder();
        using ClientUpdater updater = await Install(root);

        // The package gets one trailing byte and the manifest a hash supplied by the test instead
        // of one computed from those bytes, so SaveAsync refuses the download.
        TestSite.Publish("client", "SyraTra-1.1.0.zip", "1.1.0", [.. TestSite.GamePackage(), 0], new string('0', 64));
        // The form catches InvalidOperationException; a bare InvalidDataException would crash it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UpdateAsync(Ignored, CancellationToken.None));
        Assert.False(updater.IsReady);
        // The version file still says 1.0.0 because UpdateAsync writes it only after the swap.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "client-version.txt")));
        // The finally block removed client-download.zip and Client.new, so only the old install
        // and its version file remain.
        Assert.Equal(["Client", "client-version.txt"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(name => name));

        // The channel check fails before any version comparison, so UpdateAsync returns a message
        // instead of throwing, and IsReady stays false because it is cleared on entry.
        TestSite.Put("/updates/client/windows-x64/manifest.json", """{"schema":1,"channel":"client-linux-x64","version":"1.1.0"}""");
        Assert.Contains("não reconhece", await updater.UpdateAsync(Ignored, CancellationToken.None));
        Assert.False(updater.IsReady);
    }
}
