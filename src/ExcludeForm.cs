using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Stavekontrol
{
    /// <summary>Programmer hvor forslag mens du skriver ikke vises: procesnavn og visningsnavn.</summary>
    public sealed class ExcludeForm : Form
    {
        private readonly ListView list;
        // arbejdskopien; skrives først til Settings ved OK
        private readonly Dictionary<string, string> apps;

        public ExcludeForm(TrayApp app)
        {
            apps = new Dictionary<string, string>(app.Settings.ExcludedApps, StringComparer.OrdinalIgnoreCase);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = L.T("Programmer uden forslag", "Apps without suggestions");
            Font = new Font("Segoe UI", 10F);
            Icon = app.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 420);

            var info = new Label
            {
                Name = "sub", Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 10, 10, 0),
                Text = L.T("Forslag mens du skriver vises ikke i disse programmer.",
                    "Suggestions while typing are not shown in these apps.")
            };
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            list.Columns.Add(L.T("Program", "App"), 280);
            list.Columns.Add(L.T("Procesnavn", "Process name"), 200);
            var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 0) };
            middle.Controls.Add(list);

            // kørende programmer med et vindue: procesnavn → visningsnavn
            var running = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    string desc = null;
                    try { desc = p.MainModule.FileVersionInfo.FileDescription; } catch { }
                    running[p.ProcessName] = string.IsNullOrWhiteSpace(desc) ? p.ProcessName : desc.Trim();
                }
                catch { }
            }
            var nameBox = new ComboBox { Width = 250, Margin = new Padding(0, 4, 6, 0) };
            nameBox.Items.AddRange(running.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray<object>());
            var add = new RoundButton { Text = L.T("Tilføj", "Add"), Margin = new Padding(0, 0, 6, 0) };
            add.Click += (s, e) =>
            {
                // et indtastet navn vises som sig selv, et valgt kørende program med sin beskrivelse
                string name = nameBox.Text.Trim(), shown;
                if (name.Length > 0 && !apps.ContainsKey(name))
                    apps[name] = running.TryGetValue(name, out shown) ? shown : name;
                nameBox.Text = "";
                Fill();
            };
            var remove = new RoundButton { Text = L.T("Fjern", "Remove"), Margin = new Padding(0, 0, 6, 0) };
            remove.Click += (s, e) =>
            {
                foreach (ListViewItem i in list.SelectedItems) apps.Remove((string)i.Tag);
                Fill();
            };
            var standard = new RoundButton { Text = L.T("Standard", "Default"), Margin = new Padding(0) };
            standard.Click += (s, e) =>
            {
                apps.Clear();
                foreach (var kv in Settings.DefaultExcludedApps()) apps[kv.Key] = kv.Value;
                Fill();
            };
            var edit = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(10, 8, 10, 0)
            };
            edit.Controls.AddRange(new Control[] { nameBox, add, remove, standard });

            var ok = new RoundButton { Text = "OK", DialogResult = DialogResult.OK, Margin = new Padding(6, 0, 0, 0) };
            ok.Click += (s, e) =>
            {
                app.Settings.ExcludedApps.Clear();
                foreach (var kv in apps) app.Settings.ExcludedApps[kv.Key] = kv.Value;
                app.Settings.Save();
            };
            var cancel = new RoundButton { Text = L.T("Annuller", "Cancel"), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Padding = new Padding(10, 10, 10, 10)
            };
            buttons.Controls.AddRange(new Control[] { cancel, ok });

            Controls.Add(middle);
            Controls.Add(edit);
            Controls.Add(buttons);
            Controls.Add(info);
            CancelButton = cancel;
            Fill();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Theme.Apply(this);
        }

        private void Fill()
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var kv in apps.OrderBy(a => a.Value, StringComparer.CurrentCultureIgnoreCase))
                list.Items.Add(new ListViewItem(new[] { kv.Value, kv.Key }) { Tag = kv.Key });
            list.EndUpdate();
        }
    }
}
