/*
 * Runs the rigctld executable with "-l" to list Hamlib rig models, parses that text into Rig
 * records and keeps one shared load per executable path. GetAsync starts or reuses the background
 * load, Get waits on it with a time limit, and Load runs the process and passes its output to
 * Parse. The Editor lets a property grid pick a model through PickForm and stores the choice as
 * "Mfg Model (n)" text. NumberOf reads the number back out of that text, and Display builds the
 * same text from a number.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.App;

// Loads the Hamlib rig model list once, by running "rigctld -l", and parses it.
static class HamlibModels
{
    /// <summary>
    /// A record, so two Rig values with the same number, maker and model are equal; PickForm relies
    /// on this to find a rig in its list.
    /// </summary>
    public sealed record Rig(int Number, string Mfg, string Model)
    {
        public override string ToString() => Format(Number, Mfg, Model);
    }

    public static string Format(int n, string mfg, string model) => $"{mfg} {model} ({n})";

    // The list is loaded once and cached; concurrent callers share the same load.
    private static string _path;
    private static Task<List<Rig>> _task;

    /// <summary>
    /// Returns a completed null task when the path is blank or no file exists there, without
    /// touching the cache. Otherwise, under the lock, it reuses the cached task for the same path
    /// (case-insensitive) or replaces it with a fresh load.
    /// </summary>
    public static Task<List<Rig>> GetAsync(string exePath)
    {
        if(string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return Task.FromResult<List<Rig>>(null);
        lock(_lock)
        {
            if(_task != null && string.Equals(_path, exePath, StringComparison.OrdinalIgnoreCase))
            {
                // reuse only a load that is still going or that succeeded; retry a failed or empty one
                if(!_task.IsCompleted || (!_task.IsFaulted && _task.Result != null))
                    return _task;
            }
            // A new load replaces the cached path and task, so a later call with the first path
            // starts a fresh load.
            _path = exePath;
            return _task = Task.Run(() => Load(exePath));
        }
    }

    // Synchronous form for non-UI callers.
    public static List<Rig> Get(string exePath)
    {
        var t = GetAsync(exePath);
        // Waits 9 s, slightly longer than the 8 s Load gives the process, and returns null on
        // timeout. An exception from the wait is logged and turned into null.
        try { return t.Wait(9000) ? t.Result : null; }
        catch(Exception ex) { ZbLog.Ignored(nameof(HamlibModels) + "." + nameof(Get), ex); return null; }
    }

    /// <summary>
    /// Returns null on every failure path: no process, a timeout (the process is killed), an
    /// exception, or output with no parsable rows. GetAsync then retries on the next call.
    /// </summary>
    private static List<Rig> Load(string exePath)
    {
        try
        {
            var psi = new ProcessStartInfo(exePath, "-l")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Runs the tool from its own folder; for a bare file name with no directory part, the
            // working directory is left empty.
            psi.WorkingDirectory = Path.GetDirectoryName(exePath) ?? "";
            using var proc = Process.Start(psi);
            if(proc == null) return null;
            // Standard output is read while the process runs and is only collected after it exits,
            // so a long listing cannot stall the process.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync(); // drain so the process cannot block on a full pipe
            if(!proc.WaitForExit(8000))
            {
                try { proc.Kill(); } catch(Exception ex) { ZbLog.Ignored(nameof(HamlibModels) + "." + nameof(Load), ex); }
                return null;
            }
            var list = Parse(stdout.Result);
            return list.Count == 0 ? null : list;
        }
        catch(Exception ex) { ZbLog.Ignored(nameof(HamlibModels) + "." + nameof(Load), ex); return null; }
    }

    // rigctld -l prints "<number>  <Mfg>  <Model>  <Version>  <Status>  <Macro>" in
    // aligned columns, a variable number of them (an optional "Hamlib 5" Flags column too).
    // Read the number and split exactly the first two tab/multi-space fields as Mfg/Model
    // (never the version).
    public static List<Rig> Parse(string text)
    {
        var list = new List<Rig>();
        // Character positions of the header's Mfg, Model and Version labels; they stay -1 until a
        // header line is seen, and then only the first header is used.
        int cMfg = -1, cModel = -1, cVer = -1;
        foreach(string raw in text.Replace("\r", "").Split('\n'))
        {
            // Tabs become single spaces so that character positions line up with the header
            // positions found above.
            string tl = raw.Replace('\t', ' ');
            if(cMfg < 0 && tl.Contains("Mfg") && tl.Contains("Model"))
            {
                cMfg = tl.IndexOf("Mfg", StringComparison.Ordinal);
                cModel = tl.IndexOf("Model", StringComparison.Ordinal);
                cVer = tl.IndexOf("Version", StringComparison.Ordinal);
                continue;
            }
            // Any line starting with a number counts as a row; other lines are skipped.
            var m = Regex.Match(raw, @"^\s*(\d+)\s+(.*)$");
            if(!m.Success) continue;
            int n = int.Parse(m.Groups[1].Value);
            // Splits only on tabs or runs of two or more spaces, so a model name with single
            // spaces stays whole. For "2  Hamlib  NET rigctl  5.0  Stable" the parts are Hamlib,
            // NET rigctl, 5.0 and Stable, which gives mfg "Hamlib" and model "NET rigctl".
            string[] parts = Regex.Split(m.Groups[2].Value.Trim(), @"\t+|\s{2,}");
            string mfg, model;
            if(parts.Length >= 3)
            {   // <Mfg> <Model> <Version> [... Status Macro]
                mfg = parts[0].Trim();
                model = parts[1].Trim();
            }
            else if(cMfg > 0 && cModel > cMfg && tl.Length > cModel)
            {   // a field ran right up against the next column: slice at the header columns
                mfg = tl.Substring(cMfg, cModel - cMfg).Trim();
                model = (cVer > cModel && tl.Length > cVer ? tl.Substring(cModel, cVer - cModel)
                                                           : tl.Substring(cModel)).Trim();
            }
            else continue;
            // A row is dropped only when both names come out empty; one empty name is kept.
            if(mfg.Length == 0 && model.Length == 0) continue;
            list.Add(new Rig(n, mfg, model));
        }
        return list;
    }

    // Number from the dropdown's  "Mfg Model (n)"  text, or from a bare number.
    public static int? NumberOf(string s)
    {
        if(s == null) return null;
        // "Hamlib Dummy (1)" gives 1 and "  1035 " gives 1035. Text with neither form, or digits
        // too large for an int, gives null.
        var m = Regex.Match(s, @"\((\d+)\)\s*$");
        if(!m.Success) m = Regex.Match(s, @"^\s*(\d+)\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : null;
    }

    // How a rig number should read: "<Mfg> <Model> (<n>)" once the list is in hand.
    public static string Display(int n, List<Rig>? list = null)
    {
        // With no list, or no rig with that number, the result is the bare number.
        var r = list?.FirstOrDefault(x => x.Number == n);
        return r != null ? r.ToString() : n.ToString();
    }

    // Picks the rig model from the list and returns it as "Mfg Model (n)".
    public sealed class Editor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext c)
            => UITypeEditorEditStyle.Modal;

        public override object EditValue(ITypeDescriptorContext c, IServiceProvider provider, object value)
        {
            // The rigctld path comes from the SettingsDialog.Model whose property is being edited.
            // Any other instance gives a null path, so Get returns null and the message below is
            // shown.
            var all = Get((c?.Instance as SettingsDialog.Model)?.RigctldPath);
            if(all == null)
            {
                MessageBox.Show("The Hamlib device list is not available (check the path to rigctld).\n" +
                                "Please enter the Hamlib model number directly.", "Hamlib model",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Returning the incoming value leaves the property unchanged.
                return value;
            }
            using var form = new PickForm(all, NumberOf(value as string));
            var es = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Shows the form through the property grid's editor service when one is offered,
            // otherwise as a plain modal dialog.
            var ok = (es != null ? es.ShowDialog(form) : form.ShowDialog()) == DialogResult.OK;
            // Cancelling, or OK with nothing selected, keeps the old value.
            return (ok && form.Selected != null) ? form.Selected.ToString() : value;
        }
    }

    /// <summary>
    /// Guards _path and _task, so concurrent GetAsync callers see one consistent load.
    /// </summary>
    private static readonly object _lock = new();

    internal sealed class PickForm : Form
    {
        private readonly List<Rig> _all;
        private readonly TextBox _search;
        private readonly ListBox _lb;
        public Rig Selected => _lb.SelectedItem as Rig;

        public PickForm(List<Rig> all, int? current, string search = "")
        {
            _all = all;
            Text = "Choose Hamlib model";
            Icon = AppIcon.Get();
            Font = new Font("Segoe UI", 9f);
            Width = 420; Height = 480;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 32, ColumnCount = 2, Padding = new Padding(6, 6, 6, 0) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            top.Controls.Add(new Label { Text = "Search:", AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 3, 4, 0) }, 0, 0);
            _search = new TextBox { Dock = DockStyle.Fill };
            top.Controls.Add(_search, 1, 0);

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
            _lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            body.Controls.Add(_lb);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var cancelBtn = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
            var okBtn = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
            bottom.Controls.Add(cancelBtn);
            bottom.Controls.Add(okBtn);

            // The Fill panel is added first so that the Top and Bottom panels claim their edges
            // before it takes the remaining space.
            Controls.Add(body); Controls.Add(top); Controls.Add(bottom);
            AcceptButton = okBtn; CancelButton = cancelBtn;

            _search.TextChanged += (_, _) => Fill();
            // Down jumps to the list so the arrow keys move the selection.
            _search.KeyDown += (_, e) => {
                if(e.KeyCode == Keys.Down && _lb.Items.Count > 0)
                {
                    _lb.Focus();
                    if(_lb.SelectedIndex < 0) _lb.SelectedIndex = 0;
                    e.Handled = true;
                }
            };
            // A double-click on an empty area with no selection does nothing.
            _lb.DoubleClick += (_, _) => { if(Selected != null) { DialogResult = DialogResult.OK; Close(); } };

            // Setting the text fires TextChanged only when it changes, so Fill is also called
            // directly to cover the empty default.
            _search.Text = search;
            Fill();
            if(current is int cur)
            {
                // Record equality finds the entry; it is selected only if it survived the initial
                // search filter.
                var stub = _all.FirstOrDefault(x => x.Number == cur);
                if(stub != null && _lb.Items.Contains(stub)) _lb.SelectedItem = stub;
            }
            Shown += (_, _) => _search.Focus();
        }

        /// <summary>
        /// Rebuilds the list from all rigs, keeping the previous selection if it still passes the
        /// filter, else selecting the first entry.
        /// </summary>
        private void Fill()
        {
            var keep = Selected;
            // Every space-separated word must appear, ignoring case, in "Mfg Model Number". For
            // example, "ham 1" matches a rig with maker Hamlib and number 1; an empty search shows
            // every rig.
            var words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _lb.BeginUpdate();
            _lb.Items.Clear();
            foreach(var r in _all)
            {
                var s = $"{r.Mfg} {r.Model} {r.Number}";
                if(words.All(w => s.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    _lb.Items.Add(r);
            }
            _lb.EndUpdate();
            if(keep != null && _lb.Items.Contains(keep)) _lb.SelectedItem = keep;
            else if(_lb.Items.Count > 0) _lb.SelectedIndex = 0;
        }
    }
}
