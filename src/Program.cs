using System;
using System.Windows.Forms;

namespace Stavekontrol
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "/tray" is what the Run key passes: start in the tray without the window.
            bool startHidden = Array.Exists(args, a => string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase));
            Application.Run(new TrayApp(startHidden));
        }
    }
}
