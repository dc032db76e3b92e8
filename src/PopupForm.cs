using System;
using System.Drawing;
using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class PopupForm : Form
    {
        public event Action<string, bool> Completed;
        public PopupForm(TrayApp app, string text, Point mouse) { }
        public void ApplyTheme() { }
    }
}
