/*
 * Applies the application configuration, loads the saved settings into AppSettings.Instance, which
 * MainForm reads when it loads, then runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace BriviTro
{
    internal static class Program
    {
        /// <summary>
        /// Uygulamanın giriş noktası.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            AppSettings.Load();
            Application.Run(new MainForm());
        }
    }
}
