using System.Windows.Forms;

namespace SimpleGLB;

// .NET 6+ generates this class; for net48 it is written here, doing the same for this app.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any window exists; SetCompatibleTextRenderingDefault throws afterwards.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
