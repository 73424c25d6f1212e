/*
 * Shows the logbook entries already found for a callsign in a four-column list, with a status line
 * giving the count and the searched path, or saying that none were found. The form only displays
 * the list it is given and does no lookup itself.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Logbook;

namespace DaldeLia.App
{
    /// <summary>Lists the earlier QSOs with a callsign (callsign, band, date and time in UTC). Escape closes the window.</summary>
    internal sealed class QsoHistoryForm : Form
    {
        public QsoHistoryForm(string call, string key, IReadOnlyList<QsoHistoryEntry> list, string path)
        {
            Text = "RENRERA-Skimmer – earlier QSOs with " + key;
            Icon = AppIcon.Get();
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown handler see Escape even while the ListView has
            // focus.
            KeyPreview = true;
            Font = new Font("Segoe UI", 9f);
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            lv.Columns.Add("Callsign", 110); lv.Columns.Add("Band", 60); lv.Columns.Add("Date UTC", 90); lv.Columns.Add("Time UTC", 70);
            foreach (var e in list) lv.Items.Add(new ListViewItem(new[] { e.Call, e.Band, e.DateText, e.TimeText }));
            var status = new Label { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(6, 2, 6, 2), ForeColor = Color.FromArgb(60, 60, 60),
                Text = list.Count == 0 ? $"No QSOs with {key} in {path}" : $"{list.Count} QSO(s) with {key} (including /P, /M, country prefix) – {path}" };
            // The Fill list is added before the Bottom label, so docking places the label first
            // and the list takes the remaining space.
            Controls.Add(lv); Controls.Add(status);
            ClientSize = new Size(380, 300);
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }
    }
}
