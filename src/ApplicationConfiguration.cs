/*
 * Turns on visual styles and the newer GDI text rendering default for Windows Forms.
 */
using System.Windows.Forms;

namespace PilotClient
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
