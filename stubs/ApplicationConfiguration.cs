// Stand-in for the ApplicationConfiguration class that the Windows Forms SDK generates only for
// .NET 6 and later; Program.Main calls it before the first window.
namespace SyraTra;

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
