using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class DeepLForm : Form
    {
        public DeepLForm(TrayApp app) { }
    }
}
