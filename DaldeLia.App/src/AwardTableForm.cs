/*
 * Shows award progress as a grid built from the logbook. Every rebuild pulls the current QSO list,
 * lets LogStats turn it into a matrix for the chosen award, and writes one row per entity plus two
 * total rows, with one column per band and mode class. The award radio buttons and the
 * unconfirmed-only checkbox each trigger a full rebuild, because the column set depends on both.
 * FetchInfo queries callsigns one at a time through the lookup delegate and stores hits in the
 * LogDb, while FetchOqrs refreshes the OQRS list in one call. Both share the _busy flag and end
 * with a rebuild, so the callsign column picks up the new info.
 */
using System.Drawing;

namespace DaldeLia.App;

/// <summary>
/// Overview of worked / confirmed entities: one large grid – rows are DXCC,
/// CQ zones or DOKs, columns band × mode-type combination. Unconfirmed
/// callsigns can be checked at QRZ.com via the QSL info button.
/// </summary>
internal sealed class AwardTableForm : Form
{
    /// <summary>
    /// Called on every rebuild, so the grid always reflects the logbook's current QSOs rather than
    /// a snapshot taken at construction.
    /// </summary>
    private readonly Func<List<Core.Logbook.LogQso>> _data;
    private readonly Core.Logbook.LogDb _db;
    private readonly Func<string, Task<Core.Lookup.LookupResult>>? _lookup;
    private readonly Func<Task<string>>? _oqrsRefresh;
    /// <summary>
    /// Returns the OQRS callsign set, or null when no list is loaded; with null, no callsign gets
    /// the OQRS flag.
    /// </summary>
    private readonly Func<HashSet<string>?>? _oqrs;
    /// <summary>
    /// A non-null text means OQRS is unavailable: Fill then disables the OQRS button and shows this
    /// text as its tooltip.
    /// </summary>
    private readonly Func<string?>? _oqrsNotReady;
    private Core.Logbook.LogStats.Award _award = Core.Logbook.LogStats.Award.Dxcc;
    /// <summary>
    /// Matrix from the last Fill; FetchInfo reads its rows to pick callsigns, so it is only null
    /// before the constructor's first Fill.
    /// </summary>
    private Core.Logbook.LogStats.Matrix? _m;
    internal int GapMs { get; set; } = 1000; // gap between the query requests
    /// <summary>
    /// Shared by both fetch actions so only one runs at a time; FetchInfo also checks it before
    /// enabling its button in Fill.
    /// </summary>
    private bool _busy;
    private Font? _boldFont; // font of the summary rows – created once, disposed on close
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoGenerateColumns = false,
        BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
        ShowCellToolTips = true,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
    };
    private readonly RadioButton _aDxcc = new() { Text = "DXCC", Appearance = Appearance.Button, AutoSize = true, Checked = true };
    private readonly RadioButton _aWaz = new() { Text = "WAZ", Appearance = Appearance.Button, AutoSize = true };
    private readonly RadioButton _aDld = new() { Text = "DLD", Appearance = Appearance.Button, AutoSize = true, Margin = new(0, 3, 10, 3) };
    private readonly CheckBox _onlyOpen = new() { Text = "unconfirmed only", AutoSize = true, Padding = new(0, 4, 0, 0) };
    private readonly Button _btnInfo = new() { Text = "Get QSL info (QRZ)", AutoSize = true };
    private readonly Button _btnOqrs = new() { Text = "OQRS list (Club Log)", AutoSize = true };
    private readonly Label _sum = new()
    {
        AutoSize = true, Padding = new(10, 7, 0, 0),
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
    };
    private readonly Label _msg = new()
    {
        AutoSize = true, Padding = new(10, 7, 0, 0),
        ForeColor = Color.FromArgb(60, 60, 60),
    };
    private readonly ToolTip _tip = new();

    public AwardTableForm(Func<List<Core.Logbook.LogQso>> data, Core.Logbook.LogDb db,
                          Func<string, Task<Core.Lookup.LookupResult>>? lookup = null,
                          Func<Task<string>>? oqrsRefresh = null, Func<HashSet<string>?>? oqrs = null,
                          Func<string?>? oqrsNotReady = null)
    {
        _data = data;
        _db = db;
        _lookup = lookup;
        _oqrsRefresh = oqrsRefresh;
        _oqrs = oqrs;
        _oqrsNotReady = oqrsNotReady;
        Text = "RENRERA-Skimmer – DXCC / WAZ / DLD by band and mode";
        Icon = AppIcon.Get();
        Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1360, 640);
        MinimumSize = new Size(700, 300);

        FlowLayoutPanel sel = new()
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Padding = new Padding(6, 6, 6, 2),
        };
        sel.Controls.AddRange(new Control[] { _aDxcc, _aWaz, _aDld, _onlyOpen, Legend("worked", LogbookForm.Yellow), Legend("confirmed", LogbookForm.Green), _btnInfo, _btnOqrs, _sum, _msg });
        // award change + checkbox rebuild the grid (columns depend on the award)
        (RadioButton rb, Core.Logbook.LogStats.Award a)[] awardRadios =
        {
            (_aDxcc, Core.Logbook.LogStats.Award.Dxcc), (_aWaz, Core.Logbook.LogStats.Award.Waz),
            (_aDld, Core.Logbook.LogStats.Award.Dld),
        };
        // Each radio fires CheckedChanged when it turns off as well as on, so the Checked test
        // makes a switch rebuild the grid once, not twice.
        foreach ((RadioButton rb, Core.Logbook.LogStats.Award a) in awardRadios)
            rb.CheckedChanged += (_, _) => { if (rb.Checked) { _award = a; Fill(); } };
        _onlyOpen.CheckedChanged += (_, _) => Fill();
        _btnInfo.Click += async (_, _) => await FetchInfo();
        _btnOqrs.Click += async (_, _) => await FetchOqrs();
        // Fill replaces the OQRS tooltip on every rebuild, so the text set here only lasts until
        // the first Fill.
        _tip.SetToolTip(_btnInfo, $"Look up QSL manager and LoTW/eQSL/direct of the unconfirmed callsigns on QRZ.com (at most {MaxLookups} per click)");
        _tip.SetToolTip(_btnOqrs, "Load the Club Log user list with OQRS flag (1 request, at most once a week; only with a Club Log token)");
        _tip.SetToolTip(_onlyOpen, "Only entities/zones/DOKs still missing a confirmation on a band or mode – with the worked callsigns");
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // The Top panel is added after the Fill-docked grid, so it is docked first and the grid
        // takes the remaining space below it.
        Controls.Add(_grid);
        Controls.Add(sel);
        FormClosed += (_, _) => { _tip.Dispose(); _boldFont?.Dispose(); };
        // Runs one rebuild so the grid, summary and button states exist before the form is shown.
        Fill();

        static Label Legend(string t, Color c) => new()
        {
            Text = t, AutoSize = true, BackColor = c,
            Padding = new Padding(4, 2, 4, 2), Margin = new Padding(6, 6, 0, 3),
            BorderStyle = BorderStyle.FixedSingle,
        };
    }

    private void Columns()
    {
        // Columns are dropped and recreated on each rebuild because the first header and the extra
        // callsign column depend on the award and the checkbox.
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "name",
            HeaderText = _award == Core.Logbook.LogStats.Award.Dxcc ? "Land" : _award == Core.Logbook.LogStats.Award.Waz ? "CQ-Zone" : "DOK",
            Width = 170,
            Frozen = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft },
        });
        // Column names encode band index and mode-class value, e.g. band 2 with mode value 1 gives
        // "c2_1"; Fill looks cells up by the same pattern, so both must stay in step. The header
        // strips "m" from the band text and shortens "Digital" to "Dig".
        for (int b = 0; b < Core.Logbook.LogStats.Bands.Length; b++)
            foreach (Core.Logbook.LogStats.ModeClass mc in Core.Logbook.LogStats.Modes)
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = $"c{b}_{(int)mc}",
                    HeaderText = Core.Logbook.LogStats.Bands[b].Replace("m", "") + "\n"
                                 + Core.Logbook.LogStats.ModeName(mc).Replace("Digital", "Dig"),
                    Width = 31,
                });
        // The callsign column exists only in unconfirmed-only mode, and Fill writes to it only
        // under the same condition.
        if (_onlyOpen.Checked)
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "calls",
                HeaderText = "worked, unconfirmed – QSL info",
                Width = 320,            // a bit more width reserved since the QSL info (mgr/LoTW/eQSL/direct) comes on top of the callsigns
                MinimumWidth = 160,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleLeft,
                    WrapMode = DataGridViewTriState.True,
                },
            });
        // row height adapts to the longest callsign list of its row
        _grid.AutoSizeRowsMode = _onlyOpen.Checked ? DataGridViewAutoSizeRowsMode.AllCells : DataGridViewAutoSizeRowsMode.None;
    }

    /// <summary>
    /// Cached QSL info (QRZ QSL manager + LoTW/eQSL confirmed participant +
    /// direct-QSL preference) plus the OQRS flag of a callsign set – one
    /// readable text; blank when there is nothing.
    /// </summary>
    internal string QslText(IEnumerable<string> calls)
    {
        // Loads the whole cached QSL table once per call instead of once per callsign.
        var have = _db.GetQslInfo();
        HashSet<string>? oqrs = _oqrs?.Invoke();
        List<string> lines = new();
        foreach (string call in calls)
        {
            List<string> part = new();
            // A callsign with a cached record but no usable fields still gets a line ("no QSL
            // data"), marking it as already looked up.
            if (have.TryGetValue(call, out Core.Logbook.LogDb.QslInfo? q))
            {
                string info = Core.Lookup.LookupResult.QslInfoText(q.Mgr, q.Lotw, q.Eqsl, q.Mqsl);
                if (info.Length > 0) part.Add(info); else part.Add("no QSL data");
            }
            if (oqrs != null && oqrs.Contains(call)) part.Add("OQRS");
            // Callsigns with neither cached info nor an OQRS flag are left out entirely, so the
            // result can have fewer lines than calls and is empty when none qualify.
            if (part.Count > 0) lines.Add(call + ": " + string.Join(" · ", part));
        }
        return string.Join("\n", lines);
    }

    private void Fill()
    {
        List<Core.Logbook.LogQso> all = _data();
        _m = Core.Logbook.LogStats.Build(all, _award);
        _grid.SuspendLayout();
        Columns();
        _grid.Rows.Clear();
        // In unconfirmed-only mode rows without open confirmations are filtered out; otherwise the
        // matrix's own row list is shown as is.
        List<Core.Logbook.LogStats.Row> shown = _onlyOpen.Checked
            ? _m.Rows.Where(r => r.HasUnconfirmed).ToList()
            : _m.Rows;
        foreach (Core.Logbook.LogStats.Row r in shown)
        {
            int i = _grid.Rows.Add();
            DataGridViewRow row = _grid.Rows[i];
            // Only entity rows carry their LogStats row in Tag; the two total rows added later
            // have no Tag.
            row.Tag = r;
            row.Cells["name"].Value = r.Name;
            for (int b = 0; b < Core.Logbook.LogStats.Bands.Length; b++)
                foreach (Core.Logbook.LogStats.ModeClass mc in Core.Logbook.LogStats.Modes)
                {
                    DataGridViewCell cell = row.Cells[$"c{b}_{(int)mc}"];
                    Core.Logbook.LogStats.CellState st = r.Cells[b, (int)mc];
                    cell.Value = st == Core.Logbook.LogStats.CellState.Confirmed ? "✓"
                               : st == Core.Logbook.LogStats.CellState.Worked ? "○" : "";
                    // colors: confirmed green, worked yellow
                    if (st != Core.Logbook.LogStats.CellState.None)
                        cell.Style.BackColor = st == Core.Logbook.LogStats.CellState.Confirmed
                                               ? LogbookForm.Green : LogbookForm.Yellow;
                    // The lookup key joins band text and mode name with "|", and the cell's
                    // tooltip lists the callsigns still waiting for a confirmation there.
                    if (r.Unconfirmed.TryGetValue(Core.Logbook.LogStats.Bands[b] + "|" + Core.Logbook.LogStats.ModeName(mc),
                                                  out SortedSet<string>? calls))
                        cell.ToolTipText = "unconfirmed: " + string.Join(", ", calls);
                }
            if (_onlyOpen.Checked)
            {
                List<string> calls = r.UnconfirmedCalls.ToList();
                // QslText's lines are keyed by the text before the first colon, which is the
                // callsign, so each callsign maps back to its full info line.
                Dictionary<string, string> info = QslText(calls)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .ToDictionary(l => l[..l.IndexOf(':')], l => l);
                // Callsigns without an info line are shown bare, one per line, which is why rows
                // auto-size in this mode.
                row.Cells["calls"].Value = string.Join("\n", calls.Select(c => info.TryGetValue(c, out string? v) ? v : c));
            }
        }
        // summary rows: total worked / confirmed per column
        _boldFont ??= new Font(Font, FontStyle.Bold);
        DataGridViewCellStyle total = new()
        {
            Font = _boldFont,
            BackColor = Color.FromArgb(235, 235, 235),
        };
        // Adds two rows, worked and confirmed, each filled from the matrix's per-cell sum array; a
        // zero total is left blank rather than shown as "0".
        foreach ((string lab, int[,] s) in new[] { ("Total worked", _m.WorkedSum), ("Total confirmed", _m.ConfirmedSum) })
        {
            int i = _grid.Rows.Add();
            DataGridViewRow row = _grid.Rows[i];
            row.DefaultCellStyle = total;
            row.Cells["name"].Value = lab;
            for (int b = 0; b < Core.Logbook.LogStats.Bands.Length; b++)
                foreach (Core.Logbook.LogStats.ModeClass mc in Core.Logbook.LogStats.Modes)
                    row.Cells[$"c{b}_{(int)mc}"].Value = s[b, (int)mc] > 0 ? s[b, (int)mc].ToString() : "";
        }
        _grid.ResumeLayout();
        // The summary reads like "<award>: 120 worked, 95 confirmed", and in unconfirmed-only mode
        // it adds the number of rows shown.
        _sum.Text = $"{Core.Logbook.LogStats.AwardName(_award)}: {_m.Total.Worked} worked, {_m.Total.Confirmed} confirmed"
                    + (_onlyOpen.Checked ? $" – {shown.Count} with open confirmations" : "");
        string? notReady = _oqrsNotReady?.Invoke();
        _btnOqrs.Enabled = notReady == null && _oqrsRefresh != null;
        _tip.SetToolTip(_btnOqrs, notReady ?? "Load the Club Log user list with OQRS flag (1 request, at most once a week)");
        // The QRZ button needs a lookup delegate, the unconfirmed-only view and no fetch in
        // progress; its state is re-evaluated on every rebuild.
        _btnInfo.Enabled = _lookup != null && _onlyOpen.Checked && !_busy;
    }

    /// <summary>
    /// Checks the unconfirmed callsigns of the open cells at QRZ.com: each
    /// callsign's QSL manager and QSL participants (LoTW/eQSL/direct) get
    /// cached into the LogBook, and the gap column gets the QSL info text.
    /// </summary>
    public const int MaxLookups = 30; // per click, at 1 s per request ≈ half a minute

    private async Task FetchInfo()
    {
        if (_lookup == null || _m == null || _busy) return;
        // This cache snapshot is taken once, before any lookups, and is what StillUnknown checks
        // each callsign against.
        var have = _db.GetQslInfo();
        // Distinct callsigns from all open rows, minus those with fresh cached info, capped at
        // MaxLookups, so repeated clicks work through a long list in batches.
        List<string> calls = _m.Rows.Where(r => r.HasUnconfirmed).SelectMany(r => r.UnconfirmedCalls)
            .Distinct().Where(StillUnknown).Take(MaxLookups).ToList();
        if (calls.Count == 0)
        {
            _msg.Text = "QSL info: all callsigns already checked (at most 30 days old)";
            return;
        }
        // Lookups that find nothing store no record, so those callsigns stay unknown and are
        // queried again on the next click.
        bool StillUnknown(string c)
        {
            // Unknown = no data yet, or cached info older than 30 days
            return !have.TryGetValue(c, out Core.Logbook.LogDb.QslInfo? q) || q.Utc == null
                   || DateTime.UtcNow - q.Utc.Value > TimeSpan.FromDays(30);
        }
        _busy = true;
        _btnInfo.Enabled = false;
        int ok = 0, n = 0;
        try
        {
            foreach (string c in calls)
            {
                // If the form closes mid-run the loop stops; finally still clears _busy but skips
                // Fill on the disposed form.
                if (IsDisposed) return;
                _msg.Text = $"QSL info: querying {c} ({++n}/{calls.Count}) …";
                Core.Lookup.LookupResult r = await _lookup(c);
                if (r.Found)
                {
                    _db.SetQslInfo(c, r.QslManager, r.LotwQsl, r.EqslQsl, r.MailQsl, r.Source,
                                   DateTime.UtcNow);
                    ok++;
                }
                // No pause follows the last request: with 3 callsigns and GapMs 1000 there are 2
                // delays, about 2 s in total.
                if (n < calls.Count && GapMs > 0) await Task.Delay(GapMs); // gap between requests (UI refreshes in between)
            }
            _msg.Text = $"QSL info: {ok} of {calls.Count} callsigns found";
            Core.Diagnostics.ZbLog.Info("Logbook", _msg.Text);
        }
        catch (Exception ex)
        {
            // An exception ends the whole batch, but records already written by SetQslInfo remain
            // in the cache.
            Core.Diagnostics.ZbLog.Error("AwardTable.QslInfo", ex);
            _msg.Text = "QSL-Info: " + ex.Message;
        }
        finally
        {
            _busy = false;
            // Rebuilding re-enables the button through Fill's checks and puts the new cache
            // entries into the callsign column.
            if (!IsDisposed) Fill();
        }
    }

    /// <summary>
    /// OQRS bulk refresh: one request (Club Log user list), then the gap
    /// column shows the OQRS flag of every worked unconfirmed callsign.
    /// </summary>
    private async Task FetchOqrs()
    {
        if (_oqrsRefresh == null || _busy) return;
        _busy = true;
        _btnOqrs.Enabled = false;
        _msg.Text = "Club Log: loading OQRS list …";
        try
        {
            // The refresh delegate's return text becomes the status message directly.
            _msg.Text = await _oqrsRefresh();
        }
        catch (Exception ex)
        {
            Core.Diagnostics.ZbLog.Error("AwardTable.Oqrs", ex);
            _msg.Text = "Club Log: " + ex.Message;
        }
        finally
        {
            _busy = false;
            // The rebuild runs QslText again, so OQRS flags from the new list appear next to the
            // callsigns.
            if (!IsDisposed) Fill();
        }
    }

    // --- test access ---
    internal void TestAward(Core.Logbook.LogStats.Award a)
    {
        (a == Core.Logbook.LogStats.Award.Waz ? _aWaz : a == Core.Logbook.LogStats.Award.Dxcc ? _aDxcc : _aDld).Checked = true;
        // Setting an already checked radio raises no event, so this explicit Fill makes sure the
        // grid is rebuilt in either case.
        Fill();
    }
    internal void TestOnlyOpen(bool on) { _onlyOpen.Checked = on; Fill(); }
    internal DataGridView TestGrid => _grid;
    internal string TestSum => _sum.Text;

    // --- QSL info (QRZ) for the open cells ---
    internal Task TestFetchInfo() => FetchInfo();
    internal string TestMsg => _msg.Text;
}
