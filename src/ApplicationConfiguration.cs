using System.Windows.Forms;

namespace BriviTro
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // Must run before the first form is created to take effect.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
