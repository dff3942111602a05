/*
 * Drives LauncherForm as a real window on the test thread, pumping its messages through
 * TestSite.Pump. One test checks which bundled titles each tab lists; the other checks that
 * closing while an update request hangs cancels first and keeps the window open, and that a later
 * check still installs the game.
 */
namespace SyraTra.Launcher.Tests;

public class LauncherFormTests
{
    // Built as Program.Main builds it, on a thread that runs its own window messages.
    private static LauncherForm OpenWindow(string root)
    {
        // With this context, awaits inside the form resume on this thread, so the DoEvents calls
        // in Pump run their continuations.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new LauncherForm(new ClientUpdater(root), new LauncherSelfUpdater(root), false);
        form.Show();
        return form;
    }

    /// <summary>
    /// Walks the whole control tree, each parent before its descendants, so controls nested in
    /// panels are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void WindowShowsBundledNewsAndTheUpdatesTab()
    {
        TestSite.Reset();
        using LauncherForm form = OpenWindow(TestSite.NewFolder());
        IReadOnlyList<NewsItem> bundled = LauncherNews.ReadBuiltIn();
        // Only link labels whose text equals a bundled title are counted, so any other link in the
        // window is ignored.
        string[] Shown() => [.. All(form).OfType<LinkLabel>().Select(link => link.Text)
            .Where(text => bundled.Any(item => item.Title == text))];

        // The News tab lists the first three bundled items of category "news", in their bundled
        // order.
        Assert.Equal(bundled.Where(item => item.Category == "news").Take(3).Select(item => item.Title), Shown());
        All(form).OfType<Button>().Single(button => button.Text == "Atualizações").PerformClick();
        Assert.Equal(bundled.Where(item => item.Category == "update").Take(3).Select(item => item.Title), Shown());
    }

    [Fact]
    public void ClosingDuringAnUpdateCancelsItFirst()
    {
        TestSite.Reset();
        // The launcher manifest request is logged but never answered, so the update stays running.
        TestSite.Stalled = "/updates/launcher/windows-x64/manifest.json";
        using LauncherForm form = OpenWindow(TestSite.NewFolder());
        Label status = All(form).OfType<Label>().Single(label => label.Text.StartsWith("Procurando"));
        // Waiting until the site has seen the request makes the close below happen mid-update.
        TestSite.Pump(() => TestSite.WasRequested(TestSite.Stalled));

        // The first close only starts cancelling: the window stays visible and the status line
        // changes.
        form.Close();
        Assert.True(form.Visible);
        Assert.Equal("Cancelando a atualização…", status.Text);
        TestSite.Pump(() => status.Text == "A atualização foi cancelada.");

        // Checking again instead of closing runs a whole new check.
        TestSite.Stalled = null;
        TestSite.Publish("client", "SyraTra-1.0.0.zip", "1.0.0", TestSite.GamePackage());
        // A fresh check after cancelling finds the client manifest published above and installs
        // 1.0.0.
        All(form).OfType<Button>().Single(button => button.Text == "Verificar").PerformClick();
        TestSite.Pump(() => status.Text == "SyraTra 1.0.0 foi instalado.");
        Assert.True(All(form).OfType<Button>().Single(button => button.Text == "Jogar").Enabled);
        // With no update running, Close now hides the window.
        form.Close();
        Assert.False(form.Visible);
    }
}
