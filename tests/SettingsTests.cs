using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Stavekontrol.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void StartsWithMainWindowOrHiddenWithTray()
        {
            TrayApp app = TestApp.Start();
            MainForm main = TestApp.Open<MainForm>();
            Assert.NotNull(main);
            Assert.True(main.Visible);
            Assert.Equal("Stavr", main.Text);
            TestApp.Exit(app);
            Assert.Null(TestApp.Open<MainForm>());
        }
    }
}
