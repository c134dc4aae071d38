using System.Windows.Forms;

namespace VelraRo
{
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before the first window is created, or SetCompatibleTextRenderingDefault
        /// throws.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // .NET Framework 4.8 takes the system-aware DPI mode from App.config (DpiAwareness).
        }
    }
}
