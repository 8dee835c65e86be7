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
#if NETCOREAPP3_0_OR_GREATER
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
