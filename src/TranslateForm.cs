using System;
using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class TranslateForm : Form
    {
        public event Action<string> Replace;
        public TranslateForm(TrayApp app, string source) { }
    }
}
