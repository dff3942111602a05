/*
 * Tests two guards of LauncherSelfUpdater: manifests that PrepareUpdateAsync must refuse, and the
 * exact argument shape that IsRestored accepts. The first test snapshots the folder of the running
 * executable and asserts it is unchanged afterwards, so no case may stage a file there.
 */
namespace SyraTra.Launcher.Tests;

public class LauncherSelfUpdaterTests
{
    private const string Manifest = "/updates/launcher/windows-x64/manifest.json";

    // Under Mono the running executable is Mono's own, so no case here may get past the version
    // check: the stage would go beside it.
    [Fact]
    public async Task TakesNoLauncherItMayNotTake()
    {
        TestSite.Reset();
        string root = TestSite.NewFolder();
        var updater = new LauncherSelfUpdater(root);
        // Marks 9.0.0 as a failed launcher version, which the last manifest below then offers.
        File.WriteAllText(Path.Combine(root, "failed-launcher-version.txt"), "9.0.0");
        string beside = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName)!;
        string[] before = Directory.GetFileSystemEntries(beside);
        // Each case fails one check: another channel, schema 2, version 1.0.0, and the 9.0.0
        // recorded as failed.
        string[] manifests =
        [
            """{"schema":1,"channel":"launcher-linux-x64","version":"9.9.9","size":1,"sha256":""}""",
            """{"schema":2,"channel":"launcher-windows-x64","version":"9.9.9","size":1,"sha256":""}""",
            """{"schema":1,"channel":"launcher-windows-x64","version":"1.0.0","size":1,"sha256":""}""",
            """{"schema":1,"channel":"launcher-windows-x64","version":"9.0.0","size":1,"sha256":""}"""
        ];
        foreach (string manifest in manifests)
        {
            TestSite.Put(Manifest, manifest);
            Assert.False(await updater.PrepareUpdateAsync(new Progress<UpdateProgress>(), CancellationToken.None));
        }

        // One request per case means only the manifest was fetched and no artifact was ever
        // downloaded.
        Assert.Equal(manifests.Length, TestSite.Requests.Count);
        Assert.Equal(before, Directory.GetFileSystemEntries(beside));
    }

    [Fact]
    public void RestoredOnlyWithAStageNameOfTheExactShape()
    {
        // The prefix is read from the class, so the test follows the shape the worker uses.
        string stage = typeof(LauncherSelfUpdater)
            .GetField("StagePrefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetValue(null) + Guid.NewGuid().ToString("N");
        Assert.True(LauncherSelfUpdater.IsRestored(["--launcher-restored", stage]));
        // The stage name alone is not enough; the flag must be "--launcher-restored".
        Assert.False(LauncherSelfUpdater.IsRestored(["--launcher-updated", stage]));
        // A trailing character after the 32-digit GUID breaks the exact shape.
        Assert.False(LauncherSelfUpdater.IsRestored(["--launcher-restored", stage + "0"]));
        // A path in front of the name is refused, so only a bare stage name is accepted.
        Assert.False(LauncherSelfUpdater.IsRestored(["--launcher-restored", "../" + stage]));
        // An extra argument is refused as well.
        Assert.False(LauncherSelfUpdater.IsRestored(["--launcher-restored", stage, "x"]));
    }
}
