using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class FirstRunForm : Form
    {
        public FirstRunForm(TrayApp app) { }
    }
}
