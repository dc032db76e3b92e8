using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class ExcludeForm : Form
    {
        public ExcludeForm(TrayApp app) { }
    }
}
