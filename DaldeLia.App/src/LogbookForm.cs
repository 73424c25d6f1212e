/*
 * Shows the log database in a grid and keeps it in step with the database and the ADIF file next
 * to it. Reload queries every QSO and narrows them by the current LogFilter and view. It then
 * recomputes the bold marks and the summary over the whole log, sorts the rows stably and refills
 * the grid, restoring the selection by QSO id. Database change events reach the UI thread through
 * BeginInvoke and a debounce timer, so a burst of changes causes one Reload. Edits, deletions,
 * imports, paper QSL toggles and LoTW fetches change the database, rewrite the ADIF file through
 * SyncAdi and then reload. Uploads are not run here: the form checks readiness and raises
 * UploadRequested with QSO ids and a service, and dialogs go through replaceable delegates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Spots;
namespace DaldeLia.App {
  /// <summary>
  /// The operator's logbook: a sortable table of all QSOs with views for QSOs
  /// not yet confirmed on LoTW and QSOs without a received paper QSL, one upload
  /// state column per service, editing, deletion (with confirmation), ADIF
  /// export/import and fetching LoTW confirmations.
  /// Every change of the table is written back to logbuch.adi.
  /// </summary>
  internal sealed class LogbookForm : Form {
    /// <summary>Which QSOs the table shows.</summary>
    public enum View { All, LotwOpen, MapOpen }
    /// <summary>
    /// Source of every row and target of every change; the directory of its file also decides where
    /// AdiPath points.
    /// </summary>
    private readonly LogDb _db;
    /// <summary>
    /// Passed unchanged into ADIF export and into the ADIF rewrite.
    /// </summary>
    private readonly string _version;
    /// <summary>
    /// Called again at every readiness check, so upload buttons and menu items always see the
    /// current access state, not the state at construction.
    /// </summary>
    private readonly Func<QslAccess> _access;
    // --- Columns & toolbar -----------------------------------------------
    private readonly DataGridView _grid = new() {
      Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
      AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
      SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
      RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = SystemColors.Window,
      BorderStyle = BorderStyle.None, ShowCellToolTips = true
    };
    /// <summary>
    /// Each Key is both the grid column Name and a case in Cell, so a new entry also needs a case
    /// there; otherwise Cell returns "" and the column shows empty and sorts as all equal.
    /// </summary>
    private static readonly (string Key, string Caption, int Width)[] Cols = {
      ("start",   "Start UTC", 125), ("call",    "Callsign",  85), ("band",    "Band",      50),
      ("mode",    "Mode",       50), ("freq",    "Frequency MHz", 85),
      ("rsts",    "RST sent",  64), ("rstr",    "RST rcvd",  70), ("name",    "Name",      90),
      ("qth",     "QTH",       110), ("grid",    "Locator",   60), ("dxcc",    "DXCC",      130),
      ("comment", "Note",      140),
    };
    /// <summary>
    /// Empty by default; Reload then uses the full query result instead of a second, filtered
    /// query.
    /// </summary>
    private LogFilter _filter = new();
    // QSO count and the clickable worked/confirmed summary (a click opens the
    // award table).
    private readonly Label _count = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Its text is replaced from the summary on every Reload.
    /// </summary>
    private readonly LinkLabel _stats = new() {
      AutoSize = true, Padding = new Padding(0, 6, 0, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold),
      LinkBehavior = LinkBehavior.HoverUnderline,
    };
    /// <summary>
    /// Compared in the radio buttons' CheckedChanged handler, so checking the view that is already
    /// active does not reload.
    /// </summary>
    private View _view = View.All;
    private readonly RadioButton _vAll = new() {
      Text = "All", Appearance = Appearance.Button, AutoSize = true, Checked = true,
      Margin = new Padding(8, 3, 0, 3),
    };
    private readonly RadioButton _vLotw = new() {
      Text = "LoTW open", Appearance = Appearance.Button, AutoSize = true,
      Margin = new Padding(0, 3, 0, 3),
    };
    private readonly RadioButton _vCard = new() {
      Text = "Paper QSL open", Appearance = Appearance.Button, AutoSize = true,
      Margin = new Padding(0, 3, 8, 3),
    };
    // Upload every open QSO of the log to one service – the current view does
    // not narrow this.
    private readonly Button _btnUpLotw = new() { Text = "Upload to LoTW", AutoSize = true };
    private readonly Button _btnUpQrz = new() { Text = "Upload to QRZ", AutoSize = true };
    private readonly Button _btnUpCl = new() { Text = "Upload to Club Log", AutoSize = true };
    private readonly Button _btnFetch = new() { Text = "Fetch from LoTW", AutoSize = true };
    /// <summary>
    /// Supplied by the owner; the bool is the silent flag and the returned text goes into the note.
    /// While it is null, FetchLotw does nothing.
    /// </summary>
    internal Func<bool, Task<string>> LotwFetch;
    /// <summary>
    /// Asked once when the form is first shown; only a true result starts the silent fetch, and
    /// null counts as not due.
    /// </summary>
    internal Func<bool> LotwAutoDue;
    /// <summary>
    /// Only handed on to the award table.
    /// </summary>
    internal Func<string, Task<LookupResult>> QslLookup;
    // QSL sources for the award table, supplied by the owner as hooks.
    internal Func<Task<string>> OqrsRefresh;
    /// <summary>
    /// Like OqrsRefresh and OqrsNotReady, passed through unchanged to the award table.
    /// </summary>
    internal Func<System.Collections.Generic.HashSet<string>> OqrsSet;
    internal Func<string> OqrsNotReady;
    /// <summary>
    /// Set for the whole duration of a fetch, so the silent fetch on opening and a button click
    /// cannot run at the same time.
    /// </summary>
    private bool _fetching;
    // The award table, at most one (opening it again activates it).
    private AwardTableForm _award;
    /// <summary>
    /// The award table gets a delegate that queries the whole database, so it reads current data
    /// whenever it asks rather than a copy taken at opening.
    /// </summary>
    private void OpenAwardTable() {
      if (_award != null && !_award.IsDisposed) {
        _award.Activate();
        return;
      }
      _award = new AwardTableForm(() => _db.Query(null), _db, QslLookup, OqrsRefresh, OqrsSet, OqrsNotReady);
      // Clearing the field on close makes the next link click create a new window instead of
      // activating a disposed one.
      _award.FormClosed += (_, _) => _award = null;
      _award.Show(this);
    }
    internal AwardTableForm TestAward => _award;
    internal void TestOpenAward() { OpenAwardTable(); }
    /// <summary>
    /// Checking a radio button fires its CheckedChanged handler, which reloads only when the view
    /// differs; the explicit Reload also covers the view that was already selected.
    /// </summary>
    internal void TestView(View v) { (v == View.LotwOpen ? _vLotw : v == View.All ? _vAll : _vCard).Checked = true; Reload(); }
    internal string TestStats => _stats.Text;
    /// <summary>
    /// Looks the row up by QSO id because sorting and filtering change row indices.
    /// </summary>
    internal void TestTogglePaper(long id) {
      for (int i = 0; i < _grid.Rows.Count; i++)
      if (_grid.Rows[i].Tag is LogQso q && q.Id == id) { TogglePaper(i); return; }
    }
    internal void TestUploadOpen(QslService s) => UploadOpen(s);
    private readonly Button _btnEdit = new() { Text = "Edit …", AutoSize = true };
    private readonly Button _btnDel = new() { Text = "Delete …", AutoSize = true };
    private readonly Button _btnExpAll = new() { Text = "ADIF export (all matches) …", AutoSize = true };
    private readonly Button _btnExpSel = new() { Text = "ADIF export (selection) …", AutoSize = true };
    private readonly Button _btnImp = new() { Text = "ADIF import …", AutoSize = true };
    /// <summary>
    /// Opens _upMenu just below the button; the menu items carry the service.
    /// </summary>
    private readonly Button _btnUp = new() { Text = "Upload selected ▾", AutoSize = true };
    private readonly ContextMenuStrip _upMenu = new();
    /// <summary>
    /// Status line for upload requests and LoTW fetch results; Reload never changes it.
    /// </summary>
    private readonly Label _note = new() {
      AutoSize = true, Padding = new Padding(8, 8, 0, 0),
      ForeColor = Color.FromArgb(60, 60, 60)
    };
    // Coalesces database change notifications into one reload after 300 ms.
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 300 };
    private readonly ToolTip _tip = new();
    private List<LogQso> _all = new();    // the whole database
    /// <summary>
    /// Filled by Reload from LogStats.NewMarks; Fill gives callsigns of these ids a bold font and
    /// the flag text as tooltip.
    /// </summary>
    private Dictionary<long, LogStats.NewFlags> _new = new(); // QSOs that bring something new – bold callsign
    /// <summary>
    /// Selected, Sort and Export rely on this order matching the grid rows.
    /// </summary>
    private List<LogQso> _rows = new();   // the filtered set, sorted like the grid
    private string _sortKey = "start";
    /// <summary>
    /// Starts as the summary of an empty log, so it is never null before the first Reload.
    /// </summary>
    private LogStats.Summary _summary = LogStats.Summarize(Array.Empty<LogQso>());
    // Dialog hooks, replaceable by tests.
    internal Func<string, string, bool> Ask = (text, title) =>
      MessageBox.Show(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    /// <summary>
    /// Shown after saves, exports, imports, fetches and readiness refusals; callers go on without a
    /// result.
    /// </summary>
    internal Action<string, string> Info = (text, title) =>
      MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    /// <summary>
    /// Receives a proposed file name and returns the chosen path, or null on cancel; Export treats
    /// null as abort.
    /// </summary>
    internal Func<string, string> PickSave = name => {
      using var d = new SaveFileDialog { Filter = "ADIF (*.adi)|*.adi|All files|*.*", FileName = name };
      return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
    };
    /// <summary>
    /// Returns null on cancel, which makes Import stop before touching the database.
    /// </summary>
    internal Func<string> PickOpen = () => {
      using var d = new OpenFileDialog { Filter = "ADIF (*.adi;*.adif)|*.adi;*.adif|All files|*.*" };
      return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
    };
    /// <summary>
    /// LastAsk and AskCount record every confirmation question before Ask is called, including
    /// those answered with No.
    /// </summary>
    internal string LastAsk = "";
    /// <summary>
    /// WarnLotwCount only increases when LotwWarning actually finds QSOs already on LoTW.
    /// </summary>
    internal int AskCount, WarnLotwCount;
    /// <summary>
    /// Updated only by a fetch that returns without an exception.
    /// </summary>
    internal string LastFetchMessage { get; private set; } = "";
    /// <summary>Requests an upload of the given QSO ids to the given services;
    /// the owner runs it, and the resulting database change refreshes the table.</summary>
    public event Action<IReadOnlyList<long>, IReadOnlyList<QslService>> UploadRequested;
    /// <summary>The window's bounds after moving or resizing (normal state only).</summary>
    public event Action<Rectangle> FrameChanged;
    /// <summary>
    /// Columns are added in a fixed order: the Cols entries, one upload column per service, then
    /// the paper checkbox. Fill builds each row's values in this same column order.
    /// </summary>
    public LogbookForm(LogDb db, string version, Func<QslAccess> access) {
      _db = db;
      _version = version;
      _access = access;
      Text = "RENRERA-Skimmer – Logbook";
      Icon = AppIcon.Get();
      Font = new Font("Segoe UI", 9F);
      StartPosition = FormStartPosition.Manual;
      Size = new Size(1180, 600);
      MinimumSize = new Size(700, 300);
      KeyPreview = true;
      // Programmatic sort mode keeps the grid from sorting itself; header clicks go to SortBy,
      // which reorders _rows and refills the grid.
      foreach (var (key, caption, width) in Cols)
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = key, HeaderText = caption, Width = width,
          SortMode = DataGridViewColumnSortMode.Programmatic });
      // One upload state column per service, colored by the state, tooltip
      // with the time and the server's message.
      foreach (QslService s in QslNames.All)
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
          Name = "up" + QslNames.Key(s), HeaderText = QslNames.Name(s), Width = 66,
          SortMode = DataGridViewColumnSortMode.Programmatic });
      // Paper QSL received – toggled by a click into the cell.
      _grid.Columns.Add(new DataGridViewCheckBoxColumn {
        Name = "paper", HeaderText = "Paper QSL received", Width = 74,
        SortMode = DataGridViewColumnSortMode.Programmatic, ReadOnly = false });
      // All other columns stay read-only.
      foreach (DataGridViewColumn col in _grid.Columns)
        if (col.Name != "paper") col.ReadOnly = true;
      // The grid itself is writable, but with EditProgrammatically no cell enters edit mode from
      // user input. A paper click goes through TogglePaper, which writes the database and reloads,
      // so the checkbox always shows the stored state.
      _grid.ReadOnly = false;
      _grid.EditMode = DataGridViewEditMode.EditProgrammatically;
      // RowIndex >= 0 excludes clicks on the column header.
      _grid.CellContentClick += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "paper") TogglePaper(e.RowIndex); };
      _grid.Columns["comment"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      _grid.Columns["comment"].MinimumWidth = 80;
      // A header click passes the column Name, which is the key that Cell and Sort understand.
      _grid.ColumnHeaderMouseClick += (_, e) => SortBy(_grid.Columns[e.ColumnIndex].Name);
      _grid.CellDoubleClick += (_, e) => {
        // The paper column is excluded so that clicking a checkbox twice quickly does not also
        // open the edit dialog.
        if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "paper") EditSelected();
      };
      _grid.SelectionChanged += (_, _) => UpdateButtons();
      // KeyPreview lets the form see the Delete key before the grid; it only acts while the grid
      // has focus, so Delete still works normally in other controls.
      KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete && _grid.Focused) { e.Handled = true; DeleteSelected(); } };
      // --- Top row ---
      var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
        Padding = new Padding(6, 6, 6, 2) };
      // Legend label for bold callsigns; its tooltip explains what counts as new.
      var leg = new Label {
        Text = "bold = new", AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold),
        Padding = new Padding(4, 2, 4, 2), Margin = new Padding(3, 6, 8, 3),
      };
      // The array order is the left-to-right order in the wrapping top panel.
      top.Controls.AddRange(new Control[] { _stats, _count,
        _vAll, _vLotw, _vCard, Legend("sent, unconfirmed", Yellow), Legend("confirmed", Green),
        leg, _btnUpLotw, _btnUpQrz, _btnUpCl, _btnFetch });
      _stats.LinkClicked += (_, _) => OpenAwardTable();
      // CheckedChanged fires on both the button being unchecked and the one being checked; only
      // the checked one switches the view.
      foreach (var (rb, v) in new[] { (_vAll, View.All), (_vLotw, View.LotwOpen), (_vCard, View.MapOpen) })
        rb.CheckedChanged += (_, _) => { if (rb.Checked && _view != v) { _view = v; Reload(); } };
      _btnUpLotw.Click += (_, _) => UploadOpen(QslService.Lotw);
      _btnUpQrz.Click += (_, _) => UploadOpen(QslService.Qrz);
      _btnUpCl.Click += (_, _) => UploadOpen(QslService.ClubLog);
      // Manual fetch: FetchLotw with auto=false shows its result in a message box as well as in
      // the note.
      _btnFetch.Click += async (_, _) => await FetchLotw(false);
      // Stopping first makes the timer fire once per burst, so each burst of changes causes a
      // single Reload.
      _debounce.Tick += (_, _) => { _debounce.Stop(); Reload(); };
      _tip.SetToolTip(_stats, "Worked/confirmed (LoTW or paper QSL) – click opens the table by band and mode");
      _tip.SetToolTip(_vAll, "All QSOs; yellow = sent, not yet confirmed; green = confirmed (LoTW or paper QSL)");
      _tip.SetToolTip(_vLotw, "Only QSOs not yet confirmed on LoTW (yellow = sent, waiting; no color = not yet uploaded)");
      _tip.SetToolTip(_vCard, "Only QSOs without a received paper QSL");
      _tip.SetToolTip(leg, "Callsign in bold: the QSO brought a new DXCC entity, a new CQ zone, or a new entity on the band");
      _tip.SetToolTip(_btnUpLotw, "All open QSOs (not yet uploaded or error) to LoTW with TQSL – one TQSL call");
      _tip.SetToolTip(_btnUpQrz, "All open QSOs to the QRZ.com logbook");
      _tip.SetToolTip(_btnUpCl, "All open QSOs to Club Log (REST API, 100 QSOs per request)");
      _tip.SetToolTip(_btnFetch, "Fetch confirmations from LoTW (lotwreport.adi) – automatically when opening, at most once a day");
      // Any change of the database refreshes the grid through the debounce,
      // marshalled onto the UI thread; the handlers are removed on closing.
      Action changed = () => {
        // BeginInvoke needs a window handle, so notifications before the handle exists or after
        // disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        // Restarting the timer on each notification delays the reload. Three changes 100 ms apart
        // reload once, 300 ms after the third.
        try { BeginInvoke(new Action(() => { _debounce.Stop(); _debounce.Start(); })); }
        catch (InvalidOperationException ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("LogbookForm.Catch1", ex); } // form being disposed
      };
      _db.StatusChanged += changed;
      _db.Changed += changed;
      // Unsubscribing stops the database from calling into the closed form; _bold exists only if
      // Fill ever needed a bold cell.
      FormClosed += (_, _) => {
        _db.StatusChanged -= changed;
        _db.Changed -= changed;
        _bold?.Dispose();
      };
      // On opening: fetch LoTW confirmations silently when due.
      Shown += async (_, _) => { if (LotwAutoDue?.Invoke() == true) await FetchLotw(true); };
      // --- Bottom row ---
      foreach (QslService s in QslNames.All) {
        // The Tag holds the service, so the Opening handler can check readiness per item.
        var item = new ToolStripMenuItem(QslNames.Name(s)) { Tag = s };
        item.Click += (_, _) => UploadSelected(s);
        _upMenu.Items.Add(item);
      }
      // Readiness is checked again each time the menu opens. A service that is not ready is
      // disabled, with the reason from NotReady as its tooltip; null means ready.
      _upMenu.Opening += (_, _) => {
        var acc = _access();
        foreach (ToolStripMenuItem mi in _upMenu.Items) {
          string why = QslUpload.NotReady((QslService)mi.Tag, acc, false);
          mi.Enabled = why == null;
          mi.ToolTipText = why ?? "";
        }
      };
      // Shows the menu at the button's lower left corner.
      _btnUp.Click += (_, _) => _upMenu.Show(_btnUp, new Point(0, _btnUp.Height));
      var close = new Button { Text = "Close", AutoSize = true };
      close.Click += (_, _) => Close();
      var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true,
        Padding = new Padding(6, 4, 6, 4) };
      bottom.Controls.AddRange(new Control[] { _btnEdit, _btnDel, _btnExpAll,
        _btnExpSel, _btnImp, _btnUp, close, _note });
      _btnEdit.Click += (_, _) => EditSelected();
      _btnDel.Click += (_, _) => DeleteSelected();
      // Exports _rows, the filtered and view-limited set in displayed order, not the whole log.
      _btnExpAll.Click += (_, _) => Export(_rows, "all matches");
      _btnExpSel.Click += (_, _) => Export(Selected(), "Selection");
      _btnImp.Click += (_, _) => Import();
      _tip.SetToolTip(_btnDel, "Delete selected QSOs (with confirmation; the database is backed up first)");
      _tip.SetToolTip(_btnUp, "Upload selected QSOs to a service – QSOs already uploaded are skipped");

      // The fill-docked grid is added first: WinForms docks later-added controls first, so the top
      // and bottom panels take their edges and the grid gets the rest.
      Controls.Add(_grid);
      Controls.Add(top);
      Controls.Add(bottom);
      // Bounds are reported only in normal window state, so a maximized or minimized frame is
      // never passed on; Visible skips moves made before the form is shown.
      Move += (_, _) => { if (Visible && WindowState == FormWindowState.Normal) FrameChanged?.Invoke(Bounds); };
      ResizeEnd += (_, _) => { if (WindowState == FormWindowState.Normal) FrameChanged?.Invoke(Bounds); };
      // Disposes the components that are not in the Controls collection and so are not disposed
      // with the form.
      FormClosed += (_, _) => { _debounce.Dispose(); _tip.Dispose(); _upMenu.Dispose(); };
      // Fills the grid before the form is first shown.
      Reload();
      return;
      // Local helper for the colored legend labels, using the same colors as RowColor.
      Label Legend(string text, Color back) => new() {
        Text = text, AutoSize = true, BackColor = back, Padding = new Padding(4, 2, 4, 2),
        Margin = new Padding(3, 6, 0, 3), BorderStyle = BorderStyle.FixedSingle,
      };
    }

    // The current filter (the form itself has no filter fields; tests set it).
    internal LogFilter CurrentFilter() => _filter;

    /// <summary>
    /// True when the text fields are blank after trimming and neither date bound is set; Reload
    /// then skips the filtered database query.
    /// </summary>
    private static bool FilterEmpty(LogFilter f) => f.Call.Trim().Length == 0 && f.Band.Trim().Length == 0
      && f.Mode.Trim().Length == 0 && f.From == null && f.To == null && f.Text.Trim().Length == 0;
    /// <summary>Whether a QSO belongs in a view: "LoTW open" = not confirmed on
    /// LoTW, "Paper QSL open" = no paper QSL received, All = every QSO.</summary>
    internal static bool InView(LogQso q, View v) => v switch {
      View.LotwOpen => q.Upload(QslService.Lotw).State != UploadState.Confirmed,
      View.MapOpen => !QslAdif.PaperReceived(q.Fields),
      _ => true,
    };
    // Row colors, also used by the legend: yellow = sent, green = confirmed.
    internal static readonly Color Yellow = Color.FromArgb(255, 240, 150), Green = Color.FromArgb(190, 235, 190);
    /// <summary>The row color in a view; null keeps the default background.</summary>
    internal static Color? RowColor(LogQso q, View v) {
      // Counts only the Ok state; a Confirmed upload is caught earlier by QslAdif.Confirmed in the
      // All view.
      bool uploadedSomewhere = QslNames.All.Any(s => q.Upload(s).State == UploadState.Ok);
      // Example in the All view: a confirmed QSO is green, one with an Ok upload to any service is
      // yellow, and one that is never uploaded or failed everywhere keeps the default background.
      return v switch {
        // Confirmed (LoTW or paper QSL) = green, uploaded to any service = yellow.
        View.All => QslAdif.Confirmed(q) ? Green : uploadedSomewhere ? Yellow : null,
        // Uploaded to LoTW, not yet confirmed = yellow.
        View.LotwOpen => q.Upload(QslService.Lotw).State == UploadState.Ok ? Yellow : null,
        // Paper QSL sent = yellow.
        _ => q.F("QSL_SENT").Trim().ToUpperInvariant() == "Y" ? Yellow : null,
      };
    }
    /// <summary>
    /// Can be called from any thread: off the UI thread it posts itself through BeginInvoke and
    /// returns at once.
    /// </summary>
    public void Reload() {
      if (IsDisposed) return;
      if (InvokeRequired) {
        BeginInvoke(new Action(Reload));
        return;
      }
      // Selection is saved as ids because the query returns new QSO objects, so rows can only be
      // matched again by id.
      var keep = Selected().Select(q => q.Id).ToHashSet();
      _all = _db.Query(null);
      // Filter and view combine. For example, a band filter for 20m in the LoTW open view shows
      // only 20m QSOs not confirmed on LoTW.
      _rows = (FilterEmpty(_filter) ? _all : _db.Query(_filter)).Where(q => InView(q, _view)).ToList();
      _total = _all.Count;
      // Bold = a new DXCC entity, CQ zone or entity on the band in the log.
      _new = LogStats.NewMarks(_all);
      // Bold marks, summary and _total are computed over the whole log, so filter and view never
      // change them.
      _summary = LogStats.Summarize(_all);
      _stats.Text = _summary.Text; // clickable progress view (see _stats)
      Sort();
      Fill(keep);
    }
    /// <summary>
    /// One shared font for all bold callsign cells, disposed when the form closes.
    /// </summary>
    private Font _bold; // bold callsign font, created on first use
    private int _total;
    // --- Sorting -----------------------------------------------------------
    private bool _sortAsc;
    /// <summary>
    /// With a DXCC id, a non-empty COUNTRY field wins over the name lookup, and "?" is used when
    /// neither exists. Id 5 with no country and no name gives "? (5)"; without an id only COUNTRY
    /// is shown.
    /// </summary>
    private static string DxccText(LogQso q) => q.Dxcc is int id ? $"{(q.F("COUNTRY") is { Length: > 0 } c ? c : Cty.DxccName(id) ?? "?")} ({id})" : q.F("COUNTRY");
    /// <summary>
    /// Display text and also the default sort key. Upload columns are named "up" plus the service
    /// key, so key[2..] recovers the service.
    /// </summary>
    private static string Cell(LogQso q, string key) => key switch {
      "start" => q.StartUtc?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "",
      "call" => q.Call, "band" => q.Band, "mode" => q.Mode,
      "freq" => q.FreqMhz?.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) ?? "",
      "rsts" => q.F("RST_SENT"), "rstr" => q.F("RST_RCVD"),
      "name" => q.F("NAME"), "qth" => q.F("QTH"), "grid" => q.F("GRIDSQUARE"),
      "dxcc" => DxccText(q), "comment" => q.F("COMMENT"),
      _ when key.StartsWith("up") && QslNames.FromKey(key[2..]) is QslService s =>
        QslNames.StateText(q.Upload(s).State),
      "paper" => QslAdif.PaperReceived(q.Fields) ? "1" : "0", // sort key of the checkbox column
      _ => "",
    };
    /// <summary>
    /// Clicking the active column flips the direction; a new column starts ascending, except start,
    /// which starts newest first. Callsign gives A to Z, again gives Z to A, then Start gives
    /// newest first.
    /// </summary>
    private void SortBy(string key) {
      if (_sortKey == key) _sortAsc = !_sortAsc;
      else {
        _sortKey = key;
        _sortAsc = key != "start"; // start: newest first
      }
      // Selection survives the refill by id, just as in Reload.
      var keep = Selected().Select(q => q.Id).ToHashSet();
      Sort();
      Fill(keep);
    }
    /// <summary>
    /// Start and frequency compare as values, not as text, so 7.0 MHz sorts before 14.0 MHz.
    /// Nullable.Compare puts missing values first in ascending order.
    /// </summary>
    private void Sort() {
      Comparison<LogQso> cmp = _sortKey switch {
        "start" => (a, b) => Nullable.Compare(a.StartUtc, b.StartUtc),
        "freq" => (a, b) => Nullable.Compare(a.FreqMhz, b.FreqMhz),
        "dxcc" => (a, b) => string.Compare(DxccText(a), DxccText(b), StringComparison.CurrentCultureIgnoreCase),
        _ => (a, b) => string.Compare(Cell(a, _sortKey), Cell(b, _sortKey), StringComparison.CurrentCultureIgnoreCase),
      };
      // Stable: equal keys keep their previous order.
      var indexed = _rows.Select((q, i) => (q, i)).ToList();
      // Only the key comparison is negated for descending order; the tie-break on the previous
      // position stays ascending. Sorting by band after sorting by start therefore keeps the start
      // order within each band.
      indexed.Sort((x, y) => {
        int c = cmp(x.q, y.q);
        if (!_sortAsc) c = -c;
        return c != 0 ? c : x.i.CompareTo(y.i);
      });
      _rows = indexed.Select(x => x.q).ToList();
      // Only the active column shows a sort glyph.
      foreach (DataGridViewColumn col in _grid.Columns)
        col.HeaderCell.SortGlyphDirection = col.Name == _sortKey
          ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
    }
    /// <summary>
    /// Rebuilds every row from _rows. The paper column gets a bool for the checkbox and every other
    /// column gets Cell text; the row Tag holds the QSO for Selected and lookups by id.
    /// </summary>
    private void Fill(HashSet<long> keep) {
      _grid.SuspendLayout();
      _grid.Rows.Clear();
      foreach (var q in _rows) {
        int index = _grid.Rows.Add(_grid.Columns.Cast<DataGridViewColumn>()
          .Select(c => c.Name == "paper" ? (object)QslAdif.PaperReceived(q.Fields) : Cell(q, c.Name)).ToArray());
        var row = _grid.Rows[index];
        row.Tag = q;
        // RowColor returns null to leave the default background.
        if (RowColor(q, _view) is Color back) row.DefaultCellStyle.BackColor = back;
        if (_new.TryGetValue(q.Id, out var flags)) {
          // Created on first need from the grid font and reused for all later bold cells.
          _bold ??= new Font(_grid.Font, FontStyle.Bold);
          var callCell = row.Cells["call"];
          callCell.Style.Font = _bold;
          callCell.ToolTipText = LogStats.NewText(flags);
        }
        foreach (QslService s in QslNames.All) {
          var up = q.Upload(s);
          var upCell = row.Cells["up" + QslNames.Key(s)];
          // Text color follows the upload state: green for confirmed, brown for ok, red for error,
          // orange for requested and gray for the rest.
          upCell.Style.ForeColor = up.State switch {
            UploadState.Confirmed => Color.FromArgb(0, 120, 0),
            UploadState.Ok => Color.FromArgb(150, 95, 0),
            UploadState.Error => Color.FromArgb(190, 0, 0),
            UploadState.Requested => Color.FromArgb(180, 110, 0),
            _ => Color.Gray,
          };
          // A never-uploaded QSO with no message gets the "open" hint; any other case shows state,
          // time and server message.
          upCell.ToolTipText = up.State == UploadState.Never && up.Message.Length == 0
            ? "open – not yet uploaded"
            : $"{QslNames.StateText(up.State)} {up.Utc:yyyy-MM-dd HH:mm} UTC – {up.Message}";
        }
        // Restores the selection saved before the refill; ids that are no longer shown stay
        // unselected.
        row.Selected = keep.Contains(q.Id);
      }
      _grid.ResumeLayout();
      // Example: 120 of 500 QSOs shown gives "120 shown (of 500 QSO)"; when all rows are shown it
      // gives "500 QSO".
      _count.Text = _rows.Count == _total ? $"{_total} QSO" : $"{_rows.Count} shown (of {_total} QSO)";
      UpdateButtons();
    }
    /// <summary>
    /// Editing needs exactly one selected row, while deleting, exporting and uploading need at
    /// least one; export all needs shown rows.
    /// </summary>
    private void UpdateButtons() {
      int n = _grid.SelectedRows.Count;
      _btnEdit.Enabled = n == 1;
      _btnDel.Enabled = n > 0;
      _btnExpSel.Enabled = n > 0;
      _btnUp.Enabled = n > 0;
      _btnExpAll.Enabled = _rows.Count > 0;
    }
    // The selected QSOs in table order.
    private List<LogQso> Selected() =>
      _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<LogQso>()
        .OrderBy(q => _rows.IndexOf(q)).ToList();
    /// <summary>
    /// True when any flow panel holds a text box, a combo box or a control with the text "Show
    /// all".
    /// </summary>
    internal bool TestHasOldFilter =>
      System.Linq.Enumerable.Any(System.Linq.Enumerable.SelectMany(
        System.Linq.Enumerable.OfType<FlowLayoutPanel>(Controls),
        p => System.Linq.Enumerable.Cast<Control>(p.Controls)), c => c is TextBox || c is ComboBox || c.Text == "Show all");
    /// <summary>
    /// The controls of the top-docked panel, in display order.
    /// </summary>
    internal Control[] TestTopRow =>
      System.Linq.Enumerable.Cast<Control>(System.Linq.Enumerable.First(
        System.Linq.Enumerable.OfType<FlowLayoutPanel>(Controls),
        p => p.Dock == DockStyle.Top).Controls).ToArray();
    /// <summary>
    /// Returns Color.Empty when no row carries that id.
    /// </summary>
    internal Color TestRowBack(long id)
    { foreach (DataGridViewRow row in _grid.Rows) if (row.Tag is LogQso q && q.Id == id) return row.DefaultCellStyle.BackColor; return Color.Empty; }
    internal bool TestCallBold(long id)
    { foreach (DataGridViewRow row in _grid.Rows) if (row.Tag is LogQso q && q.Id == id) return row.Cells["call"].Style.Font?.Bold == true; return false; }

    internal string TestNote => _note.Text;
    internal List<LogQso> TestRows => _rows;
    internal int TestGridRows => _grid.Rows.Count;
    internal string TestCount => _count.Text;
    /// <summary>
    /// The paper column holds a bool, so it reads as "".
    /// </summary>
    internal string TestCell(int row, string col) => _grid.Rows[row].Cells[col].Value as string ?? "";
    /// <summary>
    /// Dates parse as yyyy-MM-dd or dd.MM.yyyy; blank or unparsable text gives null, meaning no
    /// bound. The pending debounce is stopped so the filter reload happens right away.
    /// </summary>
    internal void TestFilter(string call = "", string band = "", string mode = "",
                             string from = "", string to = "", string text = "") {
      DateTime? D(string t) => DateTime.TryParseExact(t.Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy" },
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
      _filter = new LogFilter { Call = call, Band = band, Mode = mode, From = D(from), To = D(to), Text = text };
      _debounce.Stop();
      Reload();
    }
    internal void TestSort(string key) => SortBy(key);
    internal void TestSelect(params long[] ids) {
      _grid.ClearSelection();
      foreach (DataGridViewRow row in _grid.Rows)
        if (row.Tag is LogQso q && ids.Contains(q.Id)) row.Selected = true;
    }
    internal void TestEdit() => EditSelected();
    internal void TestDelete() => DeleteSelected();
    internal void TestExport(bool all) {
      if (all) Export(_rows, "all matches");
      else Export(Selected(), "Selection");
    }
    internal void TestImport() => Import();
    internal void TestUpload(QslService s) => UploadSelected(s);
    internal string[] TestColumns => _grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray();
    /// <summary>Warns when QSOs among <paramref name="ids"/> are already on LoTW
    /// (LoTW can neither change nor delete them); true = go on.</summary>
    private bool LotwWarning(IReadOnlyCollection<long> ids, bool delete) {
      // Count of the given ids already uploaded to LoTW; with none, the action goes on without a
      // question.
      int sent = _db.LotwUploadedCount(ids);
      if (sent == 0) return true;
      WarnLotwCount++;
      string msg = (sent == 1 ? "This QSO is already uploaded to LoTW."
                              : $"{sent} of the selected QSOs are already uploaded to LoTW.")
        + "\n\nLoTW can neither change nor delete an uploaded QSO – it stays there as it is.\n"
        + (delete ? "It is deleted only here in the logbook.\n"
                  : "The changed QSO is marked here for a new upload (status back to “open”); a new upload creates another QSO on LoTW.\n")
        + "\nContinue anyway?";
      LastAsk = msg;
      AskCount++;
      // Only a Yes answer lets the edit or deletion go on.
      return Ask(msg, delete ? "Logbook – Delete (LoTW)" : "Logbook – Edit (LoTW)");
    }
    // --- Selection, edit, delete, export/import ----------------------------
    internal Func<LogQso, Dictionary<string, string>> EditHook;
    /// <summary>
    /// Works only with exactly one selected QSO. EditHook, when set, replaces the dialog, and a
    /// null result means cancel.
    /// </summary>
    private void EditSelected() {
      var sel = Selected();
      if (sel.Count != 1) return;
      var q = sel[0];
      Dictionary<string, string> fields;
      if (EditHook is { } hook) fields = hook(q);
      else {
        using var dlg = new QsoEditDialog(q);
        fields = dlg.ShowDialog(this) == DialogResult.OK ? dlg.Result : null;
      }
      if (fields == null) return;
      // Nothing is saved when the field count is the same and every returned value equals the
      // stored one.
      if (fields.Count == q.Fields.Count && fields.All(kv => q.F(kv.Key) == kv.Value)) return;
      if (!LotwWarning(new long[] { q.Id }, false)) return;
      // The ADIF key is taken before the update because the edit can change the fields it is built
      // from; the old key lets the rewrite drop the old record.
      string before = AdifSync.Key(q);
      // Update returns false when callsign or start is missing; the database and the ADIF file are
      // then left unchanged.
      if (!_db.Update(q.Id, fields)) {
        Info("Not saved: callsign and start (date/time) are required.", "Logbook");
        return;
      }
      SyncAdi("Edit", new[] { before });
      Reload();
    }
    /// <summary>
    /// Asks twice: first a general confirmation, then the LoTW warning only if selected QSOs are
    /// already uploaded there.
    /// </summary>
    private void DeleteSelected() {
      var sel = Selected();
      if (sel.Count == 0) return;
      var ids = sel.Select(q => q.Id).ToList();
      string what = sel.Count == 1 ? $"the QSO with {sel[0].Call} on {sel[0].StartUtc:yyyy-MM-dd HH:mm} UTC" : $"{sel.Count} QSOs";
      LastAsk = "Delete " + what + "?"; AskCount++;
      if (!Ask("Really delete " + what + "?\n\nThe database is backed up first (folder db-sicherung).",
              "Logbook – Delete")) return;
      // A second question when selected QSOs are already on LoTW.
      if (!LotwWarning(ids, true)) return;
      _db.Delete(ids);
      // The keys come from the in-memory QSOs because the records are already gone from the
      // database.
      SyncAdi("Delete", sel.Select(AdifSync.Key));
      Reload();
    }
    /// <summary>Rewrites logbuch.adi from the database after a change of the table.</summary>
    private AdifSync.Result SyncAdi(string why, System.Collections.Generic.IEnumerable<string> removedKeys,
                                                bool quiet = false) {
      // Rewrites the file from the whole database. Any exception is logged and turned into a
      // failed Result, so callers never see it; quiet skips the message box, but LastAdiSync still
      // records the outcome.
      AdifSync.Result r;
      try {
        r = AdifSync.Rewrite(AdiPath, _db.Query(null), removedKeys.ToList(), why, _version, DateTime.UtcNow);
      } catch (Exception ex) {
        DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook.AdifSync", ex);
        r = new AdifSync.Result(false, 0, 0, null,
          "logbook.adi not synchronized (" + why + "): " + ex.Message);
      }
      LastAdiSync = r;
      if (!r.Written && !quiet) Info(r.Message, "Logbook – logbuch.adi");
      return r;
    }
    /// <summary>
    /// Sits next to the database file; the profile directory is used when the database path has no
    /// directory part.
    /// </summary>
    internal string AdiPath => Path.Combine(Path.GetDirectoryName(_db.Path)
                                            ?? DaldeLia.Core.Host.UserDataPath.ProfileDir, "logbuch.adi");
    internal AdifSync.Result LastAdiSync { get; private set; }
    /// <summary>
    /// An empty list does nothing. Spaces in the description become hyphens, so "all matches"
    /// becomes "all-matches" in the proposed name, followed by the local date and time. The file is
    /// written as ASCII.
    /// </summary>
    private void Export(List<LogQso> list, string what) {
      if (list.Count == 0) return;
      string path = PickSave($"logbuch-{what.Replace(' ', '-')}-{DateTime.Now:yyyyMMdd-HHmm}.adi");
      if (path == null) return;
      File.WriteAllText(path, LogDb.ExportAdif(list, _version), System.Text.Encoding.ASCII);
      Info($"{list.Count} QSO ({what}) saved as ADIF:\n{path}", "Logbook – ADIF export");
    }
    /// <summary>
    /// The ADIF file is rewritten only when at least one QSO was imported, quietly; its message is
    /// appended to the import summary instead of a separate box.
    /// </summary>
    private void Import() {
      string path = PickOpen();
      if (path == null) return;
      (int Imported, int Duplicates, int Invalid) r = _db.ImportAdif(path);
      var sync = r.Imported > 0 ? SyncAdi("Import", Array.Empty<string>(), quiet: true) : null;
      Reload();
      Info($"{r.Imported} QSO imported, {r.Duplicates} already present (skipped)"
        + (r.Invalid > 0 ? $", {r.Invalid} without callsign/date" : "") + "."
        + (sync != null ? "\n\n" + sync.Message : ""), "Logbook – ADIF import");
    }
    // --- Uploads (requested; the owner runs them) ---------------------------
    private void UploadSelected(QslService s) {
      // Readiness is checked before the event is raised, so the owner only gets requests for
      // services that report ready; the ids are in table order.
      var sel = Selected();
      if (sel.Count == 0) return;
      string why = QslUpload.NotReady(s, _access(), false);
      if (why != null) {
        Info(why, "Logbook – Upload");
        return;
      }
      UploadRequested?.Invoke(sel.Select(q => q.Id).ToList(), [s]);
    }
    /// <summary>Toggles the paper QSL of a row and writes logbuch.adi.</summary>
    private void TogglePaper(int rowIndex) {
      // The new state is the opposite of what the QSO's fields say, not of the checkbox cell, and
      // it is stored with the current UTC time.
      if (_grid.Rows[rowIndex].Tag is not LogQso q) return;
      bool to = !QslAdif.PaperReceived(q.Fields);
      _db.SetPaperQsl(q.Id, to, DateTime.UtcNow);
      SyncAdi(to ? "Paper QSL" : "Paper QSL withdrawn", Array.Empty<string>(), quiet: true);
      Reload();
    }
    /// <summary>One service's button: all open QSOs of the log (not yet
    /// uploaded or failed) go to the service, independent of the current
    /// view.</summary>
    private void UploadOpen(QslService s) {
      // Open means Never or Error; Requested, Ok and Confirmed are left out, and _all is used, so
      // filter and view do not narrow it. For example, 3 never sent, 1 failed and 5 sent gives 4
      // ids.
      string why = QslUpload.NotReady(s, _access(), false);
      if (why != null) { Info(why, "Logbook – " + QslNames.Name(s) + " upload"); return; }
      var ids = _all.Where(q => q.Upload(s).State is UploadState.Never or UploadState.Error)
        .Select(q => q.Id).ToList();
      if (ids.Count == 0) {
        Info("No open QSOs for " + QslNames.Name(s) + " – all are sent or confirmed.",
             "Logbook – " + QslNames.Name(s) + " upload");
        return;
      }
      LastAsk = $"Upload {ids.Count} open QSO to {QslNames.Name(s)}?"; AskCount++;
      if (!Ask(LastAsk + (s == QslService.Lotw ? "\n\nTQSL signs and uploads all in one call." : ""), "Logbook – " + QslNames.Name(s) + " upload"))
        return;
      UploadRequested?.Invoke(ids, [s]);
      // The note remains until a later upload or fetch replaces it, because Reload never clears
      // it.
      _note.Text = $"{QslNames.Name(s)}: uploading {ids.Count} QSO …";
    }
    /// <summary>Fetches LoTW confirmations. auto=true is the silent run on
    /// opening (no message box; errors only in the note).</summary>
    internal async Task FetchLotw(bool auto) {
      // Returns at once while a fetch is running or no fetch routine is set.
      if (_fetching || LotwFetch == null) return;
      _fetching = true;
      _btnFetch.Enabled = false;
      _note.Text = "LoTW: fetching confirmations …";
      try {
        string msg = await LotwFetch(auto);
        // The form may have closed during the await; the UI is then left alone.
        if (IsDisposed) return; // closed while fetching
        _note.Text = msg;
        LastFetchMessage = msg;
        // Confirmations matched into the table go to the file as well.
        SyncAdi("LoTW fetch", Array.Empty<string>(), quiet: true);
        Reload();
        if (!auto)
          Info(msg, "Logbook – Fetch from LoTW");
      } catch (Exception ex) {
        DaldeLia.Core.Diagnostics.ZbLog.Error("Logbook.LoTW fetch", ex);
        if (!IsDisposed) _note.Text = "LoTW fetch failed: " + ex.Message;
      } finally {
        // Clearing the flag in finally makes later fetches possible after a failure too.
        _fetching = false;
        if (!IsDisposed) _btnFetch.Enabled = true;
      }
    }
  }
}
