/*
 * Either acts as the self-update worker or runs the launcher window. A lone WorkerArgument runs
 * ReplaceLauncher before any UI or lock. Otherwise the instance lock is held for the window's
 * lifetime, and any IOException, including a held lock, is shown as another open window.
 */
namespace SyraTra.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraTra", "Launcher");
        var selfUpdater = new LauncherSelfUpdater(root);
        // Hidden duty cycle only; never a general command-line affordance.
        if (args is [LauncherSelfUpdater.WorkerArgument])
        {
            selfUpdater.ReplaceLauncher();
            return;
        }

        ApplicationConfiguration.Initialize();
        try
        {
            Directory.CreateDirectory(root);
            using FileStream _ = LauncherSelfUpdater.OpenInstance(root);
            using var updater = new ClientUpdater(root);
            using var form = new LauncherForm(
                updater, selfUpdater, LauncherSelfUpdater.IsRestored(args));
            // Signalling only after Shown means the worker treats the update as started once the
            // new copy's window has appeared.
            form.Shown += (_, _) => LauncherSelfUpdater.ConfirmRestart(args);
            Application.Run(form);
        }
        catch (IOException)
        {
            MessageBox.Show("Feche a outra janela de SyraTra e tente novamente.",
                "SyraTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show("Não foi possível preparar a instalação de SyraTra.",
                "SyraTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
