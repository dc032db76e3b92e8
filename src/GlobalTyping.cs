using System;
using System.Windows.Forms;

namespace Stavekontrol
{
    public sealed class GlobalTyping : IDisposable
    {
        public GlobalTyping(TrayApp app, Control invoker) { }
        public void Start() { }
        public void Stop() { }
        public void ApplyTheme() { }
        public void Dispose() { }
    }
}
