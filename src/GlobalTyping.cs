using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>
    /// Forslag mens du skriver i alle programmer: lavniveau-kroge følger ordet, der skrives i
    /// programmet foran, og viser fuldførelser eller rettelser i en egen SuggestPopup.
    /// </summary>
    public sealed class GlobalTyping : IDisposable
    {
        private readonly TrayApp app;
        private readonly SuggestPopup popup = new SuggestPopup { TopMost = true };
        // held in fields, so the collector never frees a procedure Windows still calls
        private readonly NativeMethods.HookProc keyProc, mouseProc;
        private IntPtr keyHook, mouseHook;
        private readonly StringBuilder word = new StringBuilder(); // as typed
        private bool glued;             // the word follows a digit, as in "3d"
        private char last;              // the last character typed
        private IntPtr window;          // the window in front
        private string process = "";    // its process name, null for this program
        private static readonly int ownPid = Process.GetCurrentProcess().Id;

        public GlobalTyping(TrayApp app, Control invoker)
        {
            this.app = app;
            keyProc = OnKey;
            mouseProc = OnMouse;
            popup.Picked += Pick;
            popup.AddWord += () =>
            {
                if (word.Length > 0) app.AddUserWord(word.ToString());
                EndWord();
            };
        }

        /// <summary>Runs on the UI thread: Windows calls the hooks on the thread that set them.</summary>
        public void Start()
        {
            if (keyHook != IntPtr.Zero) return;
            IntPtr module = Marshal.GetHINSTANCE(typeof(GlobalTyping).Module);
            keyHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, keyProc, module, 0);
            mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, mouseProc, module, 0);
        }

        public void Stop()
        {
            if (keyHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(keyHook);
            if (mouseHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(mouseHook);
            keyHook = mouseHook = IntPtr.Zero;
            EndWord();
        }

        public void ApplyTheme()
        {
            popup.Invalidate();
        }

        public void Dispose()
        {
            Stop();
            popup.Dispose();
        }

        private void EndWord()
        {
            word.Length = 0;
            if (popup.Visible) popup.Hide();
        }

        private static bool Down(int vk)
        {
            return (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            int msg = wParam.ToInt32();
            if (code >= 0 && (msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN))
            {
                var k = (NativeMethods.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeMethods.KBDLLHOOKSTRUCT));
                // input this program sends is not counted; a key the list takes stops here
                if (k.dwExtraInfo != NativeMethods.OwnInput && KeyDown(k)) return (IntPtr)1;
            }
            return NativeMethods.CallNextHookEx(keyHook, code, wParam, lParam);
        }

        // a click anywhere but in the list ends the word
        private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
        {
            int msg = wParam.ToInt32();
            if (code >= 0 && (msg == 0x201 || msg == 0x204 || msg == 0x207) // left, right, middle down
                && !(popup.Visible && popup.Bounds.Contains(new Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4)))))
                EndWord();
            return NativeMethods.CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        /// <summary>Follows the word being typed; true when the list takes the key.</summary>
        private bool KeyDown(NativeMethods.KBDLLHOOKSTRUCT k)
        {
            if (!Followed()) { EndWord(); return false; }
            var key = (Keys)k.vkCode;
            if (popup.Visible)
            {
                if (key == Keys.Escape) { EndWord(); return true; }
                // Ctrl+1..9 (and Ctrl+0) pick from the left column, as in the main window
                bool ctrl = Down(NativeMethods.VK_CONTROL) && !Down(NativeMethods.VK_MENU) && !Down(NativeMethods.VK_SHIFT);
                if (ctrl && ((key >= Keys.D0 && key <= Keys.D9) || (key >= Keys.NumPad0 && key <= Keys.NumPad9)))
                {
                    int n = key >= Keys.NumPad0 ? (int)key - (int)Keys.NumPad0 : (int)key - (int)Keys.D0;
                    app.InvokeOnUi(() => popup.PickLeft(n == 0 ? 9 : n - 1));
                    return true;
                }
            }
            if (key == Keys.Back)
            {
                if (word.Length == 0) return false;
                word.Length--;
            }
            else
            {
                switch (key)
                {
                    case Keys.ShiftKey: case Keys.ControlKey: case Keys.Menu: case Keys.Capital:
                    case Keys.LShiftKey: case Keys.RShiftKey: case Keys.LControlKey: case Keys.RControlKey:
                    case Keys.LMenu: case Keys.RMenu: case Keys.LWin: case Keys.RWin:
                        return false; // modifiers leave the word as it is
                }
                // the character the key gives in the layout of the program in front
                var state = new byte[256];
                foreach (int vk in new[] { NativeMethods.VK_SHIFT, NativeMethods.VK_CONTROL, NativeMethods.VK_MENU })
                    if (Down(vk)) state[vk] = 0x80;
                state[(int)Keys.Capital] = (byte)(NativeMethods.GetKeyState((int)Keys.Capital) & 1);
                var buf = new char[8];
                uint pid;
                IntPtr layout = NativeMethods.GetKeyboardLayout(NativeMethods.GetWindowThreadProcessId(window, out pid));
                // flag 4: leaves the keyboard state alone, so dead keys still work in that program
                int n = NativeMethods.ToUnicodeEx(k.vkCode, k.scanCode, state, buf, buf.Length, 4, layout);
                if (n < 0) return false; // a dead key: its letter comes with the next key
                char c = n == 1 ? buf[0] : '\0';
                if (char.IsLetter(c) || (word.Length > 0 && (c == '\'' || c == '-')))
                {
                    if (word.Length == 0) glued = char.IsDigit(last);
                    word.Append(c);
                    last = c;
                }
                else
                {
                    last = c;
                    EndWord();
                    return false;
                }
            }
            app.InvokeOnUi(UpdateList); // the engine's work, after the hook has returned
            return false;
        }

        /// <summary>The program in front is followed unless it is this one or one of Settings.ExcludedApps.</summary>
        private bool Followed()
        {
            IntPtr fg = NativeMethods.GetForegroundWindow();
            if (fg != window)
            {
                EndWord();
                window = fg;
                uint pid;
                NativeMethods.GetWindowThreadProcessId(fg, out pid);
                try { process = pid == ownPid ? null : Process.GetProcessById((int)pid).ProcessName; }
                catch { process = ""; }
            }
            // read as it stands, so changes in ExcludeForm count at once
            return process != null && !app.Settings.ExcludedApps.ContainsKey(process);
        }

        // the same lists as the main window's UpdatePopupTyping, for the word typed so far
        private void UpdateList()
        {
            string prefix = word.ToString();
            var engine = prefix.Length < 2 || glued ? null : app.CurrentEngine;
            List<string> common = null, longer = null;
            bool correction = false;
            if (engine != null)
            {
                common = engine.CompleteCommon(prefix, 50);
                longer = engine.CompleteLong(prefix, Math.Max(8, prefix.Length + 4), 50, common);
                if (common.Count == 0 && longer.Count == 0)
                {
                    // nothing starts with it — is it spelled wrong?
                    correction = prefix.Length >= 3 && !engine.IsCorrect(prefix);
                    if (correction) common = engine.Suggest(prefix, 10).ConvertAll(s => s.Text);
                }
                else if (longer.Count == 0 && common.Count == 1
                    && string.Equals(common[0], prefix, StringComparison.OrdinalIgnoreCase))
                    common = null; // the prefix is already a whole dictionary word
            }
            Point at = CaretOrMouse();
            // with nothing to offer it hides itself
            popup.ShowItemsPlaced(size => app.BoxLocation(size, at), prefix, common, longer, correction);
        }

        // the caret of the program in front, where Windows tells it, else the mouse
        private static Point CaretOrMouse()
        {
            var gti = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.GUITHREADINFO)) };
            if (!NativeMethods.GetGUIThreadInfo(0, ref gti) || gti.hwndCaret == IntPtr.Zero) return Cursor.Position;
            var p = new Point(gti.caretLeft, gti.caretTop);
            NativeMethods.ClientToScreen(gti.hwndCaret, ref p);
            return p;
        }

        // replaces the typed word in the program in front: Backspaces, then the picked word
        private void Pick(string picked)
        {
            if (word.Length == 0) return;
            var keys = new List<NativeMethods.INPUT>();
            // let go of a held Ctrl (Ctrl+1), or the Backspaces would delete whole words
            if (Down(NativeMethods.VK_CONTROL)) keys.Add(NativeMethods.Key(NativeMethods.VK_CONTROL, 0, NativeMethods.KEYEVENTF_KEYUP));
            for (int i = 0; i < word.Length; i++) Press(keys, (ushort)Keys.Back, 0, 0);
            // a completion gets its trailing space, as in the main window
            foreach (char c in popup.IsCorrection ? picked : picked + " ") Press(keys, 0, c, NativeMethods.KEYEVENTF_UNICODE);
            EndWord();
            NativeMethods.Send(keys.ToArray());
        }

        private static void Press(List<NativeMethods.INPUT> keys, ushort vk, ushort scan, uint flags)
        {
            keys.Add(NativeMethods.Key(vk, scan, flags));
            keys.Add(NativeMethods.Key(vk, scan, flags | NativeMethods.KEYEVENTF_KEYUP));
        }
    }
}
