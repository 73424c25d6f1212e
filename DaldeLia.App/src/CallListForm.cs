/*
 * Shows the skimmer's call list in an owner-drawn ListView and turns clicks, keys and tile menus
 * into events for the owner. RefreshList is the hub: a 1 s timer and the filter, sort and lock
 * changes call it. It pulls CallList.Sorted, drops entries that fail the DX, CQ, tile and shade
 * filters, and reuses existing rows. DrawSub paints each cell from the row's CallEntry and from
 * state set elsewhere: the mark, the map mark and its flash, and the IsLotw, IsListed and IsFriend
 * callbacks. While _n1mmList or _n1mmRestore is set, the rows are emptied, a notice covers the
 * list and most input is ignored.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using DaldeLia.Core.Display;
using DaldeLia.Core.Lookup;

namespace DaldeLia.App;

/// <summary>Call list: window mode, with an optional Esc-only UI (view reduction).</summary>
internal sealed class CallListForm : Form
{
    /// <summary>
    /// _mark holds a call name, not a row. IsMarked compares by name, so a mark set for a call that
    /// is not yet listed takes effect once RefreshList adds a row with that call.
    /// </summary>
    private string? _mark;           // marked callsign (explicitly picked)
    /// <summary>
    /// RefreshList rebinds this to the row it reuses or adds for the marked call, and drops it once
    /// that row leaves the list or holds another call. SetMark uses it to repaint only the previous
    /// row.
    /// </summary>
    private ListViewItem? _markItem; // its row, so clearing never has to search

    /// <summary>
    /// The title bar drag calls this before SendMessage; releasing the mouse capture first lets the
    /// system's window move loop take over the pointer.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    /// <summary>
    /// Where user32 or these entry points are absent, the calls throw EntryPointNotFoundException
    /// or DllNotFoundException. The title bar MouseDown handler catches exactly those and moves the
    /// form itself instead.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>Marks and selects the row of a callsign; with no such row the selection is cleared.</summary>
    public void SelectCall(string call)
    {
        // A linear scan that compares calls case-insensitively. The first matching row wins, so a
        // call listed twice marks its upper row.
        ListViewItem? found = null;
        foreach (ListViewItem it in _list.Items)
        {
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
            {
                found = it;
                break;
            }
        }
        // The mark is recorded even when no row matches, with a null row. The call's later row in
        // RefreshList then picks up the mark.
        SetMark(found, call);
        if (found is not null)
        {
            if (!found.Selected) found.Selected = true;
            found.Focused = true;
            // EnsureVisible is skipped while Frozen, so a selection made from code does not scroll
            // a list the pointer is resting on or that was just scrolled.
            if (!Frozen) found.EnsureVisible();
        }
        else
        {
            // There is no row for the call, so any selection is cleared and the highlight does not
            // stay on an unrelated row.
            foreach (ListViewItem it in _list.SelectedItems) it.Selected = false;
        }
    }

    /// <summary>
    /// Records the mark and repaints only the affected rows: the previous row when it differs, and
    /// the new one. InvalidateRow ignores null, so a mark without a row only clears the old
    /// highlight.
    /// </summary>
    private void SetMark(ListViewItem? it, string call)
    {
        var old = _markItem;
        _mark = call;
        _markItem = it;
        if (old is not null && !ReferenceEquals(old, it)) _list.InvalidateRow(old);
        _list.InvalidateRow(it);
    }

    /// <summary>
    /// Matching by call name rather than by item reference keeps the mark correct after RefreshList
    /// swaps the Tag entries of reused items.
    /// </summary>
    private bool IsMarked(ListViewItem it)
        => _mark is not null && it.Tag is CallEntry e && string.Equals(e.Call, _mark, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsLotw draws the LoTW square and drives the LOTW ONLY filter, IsFriend makes the call bold,
    /// and IsListed decides whether the globe is drawn and clickable. Each callback is optional and
    /// counts as false when null.
    /// </summary>
    public Func<string, bool>? IsLotw { get; set; }

    public Func<string, bool>? IsFriend { get; set; }

    public Func<string, bool>? IsListed { get; set; }

    /// <summary>
    /// Raised with the call when a left click lands on a listed row's globe, with 2 px of slack. In
    /// that case the row is not marked.
    /// </summary>
    public event Action<string>? GlobeClicked;

    /// <summary>A new window for the form (Mono moves a shown form whose owner changes out of sight).</summary>
    internal void RecreateWindow() => RecreateHandle();

    /// <summary>
    /// Returns null when the call has no row. Otherwise it returns what IsListed reports, which is
    /// the same test that decides whether the globe is drawn.
    /// </summary>
    internal bool? TestGlobe(string call)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return IsListed?.Invoke(e.Call) ?? false;
        return null;
    }

    /// <summary>
    /// Returns the layout that DrawSub and ListClick compute from the row's Call cell bounds, or
    /// null when there is no row.
    /// </summary>
    internal (int TextLeft, Rectangle Lotw, Rectangle Globe)? TestCallLayout(string call)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return CallLayout(it.SubItems[CallCol].Bounds);
        return null;
    }

    /// <summary>
    /// Feeds a left click straight into ListClick, bypassing the control's own mouse event.
    /// </summary>
    internal void TestClickAt(Point p) => ListClick(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));

    // --- highlight a map marker ---
    //
    // The map asks us to point out one callsign. The row gets a bright
    // band behind it; the first ticks flash it.
    private string? _mapMark;
    /// <summary>
    /// Flash clock: at 250 ms per tick and 12 steps, one flash lasts about three seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flashTimer = new() { Interval = 250 };
    /// <summary>
    /// Ticks left in the current flash. FlashMapMark sets it to 12 and FlashTick counts it down.
    /// </summary>
    private int _flashLeft;
    /// <summary>
    /// Whether DrawSub fills the map mark band in this paint. When false, only the ring is drawn.
    /// </summary>
    private bool _flashOn;
    /// <summary>
    /// The Tick handler is attached once, on the first FlashMapMark call; this flag keeps later
    /// calls from stacking handlers.
    /// </summary>
    private bool _flashTimerHooked; // set by the REAL timer only — the tests drive FlashTick() directly
    internal int TestFlashToggles;  // how often FlashTick actually toggled, for the tests
    // Bounds of the last mark drawn, and whether that paint was the bright band (true) or only the text.
    internal (string Call, Rectangle Band, bool Full)? TestMapMarkDrawn;

    /// <summary>
    /// Mode column text for RTTY entries; every other entry shows CW.
    /// </summary>
    public const string RttyText = "RTTY";

    /// <summary>The callsign the map asked us to point out, or null for none.</summary>
    public string? MapMarkCall
    {
        get => _mapMark;
        set
        {
            // Case-insensitive equality makes a repeated request for the same call, even in
            // different case, a no-op that keeps a running flash going.
            if (string.Equals(value, _mapMark, StringComparison.OrdinalIgnoreCase)) return;
            _mapMark = value;
            // Clearing the map mark stops the flash. Setting a new non-null call does not start
            // one; FlashMapMark does.
            if (value is null) StopFlash();
            _list.Invalidate();  // every row, so the old mark clears too
        }
    }

    /// <summary>Scrolls the marked row into view and starts the flash.</summary>
    public void FlashMapMark()
    {
        // Without a map mark there is nothing to point out, so no flash starts.
        if (_mapMark is null) return;
        foreach (ListViewItem it in _list.Items)
        {
            // Only the first row with the call is scrolled to, and not while Frozen. The flash
            // starts even when no row matches.
            if (it.Tag is not CallEntry e || !string.Equals(e.Call, _mapMark, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Frozen) it.EnsureVisible();
            break;
        }
        // With 12 ticks, the first 11 toggle the band, ending off because it starts on, and the
        // 12th stops the flash. TestFlashToggles therefore ends at 11.
        _flashLeft = 12;
        _flashOn = true;
        TestFlashToggles = 0;
        _list.Invalidate();
        if (!_flashTimerHooked)
        {
            _flashTimer.Tick += (_, _) => FlashTick();
            _flashTimerHooked = true;
        }
        // Stopping and then starting restarts the 250 ms interval, so a second request during a
        // flash begins a fresh cycle from the first tick.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    /// <summary>One flash step: toggles the band and repaints the list; the last step stops the flash.</summary>
    private void FlashTick()
    {
        // Pre-decrement: the tick that brings _flashLeft to zero ends the flash instead of
        // toggling it, and repaints so the band disappears.
        if (--_flashLeft <= 0)
        {
            StopFlash();
            _list.Invalidate();
            return;
        }
        _flashOn = !_flashOn;
        TestFlashToggles++;
        _list.Invalidate();
    }

    /// <summary>
    /// Leaves _flashOn false, so the map mark falls back to the ring without a fill. Both the last
    /// tick and clearing MapMarkCall use this.
    /// </summary>
    private void StopFlash()
    {
        _flashTimer.Stop();
        _flashOn = false;
        _flashLeft = 0;
    }

    internal bool TestFlashing => _flashTimer.Enabled;
    internal void TestFlashTick() => FlashTick();
    /// <summary>The callsign whose row carries the selection highlight (null when none).</summary>
    internal string? TestSelectedCall => _list.SelectedItems.Count > 0 ? (_list.SelectedItems[0].Tag as CallEntry)?.Call : null;
    /// <summary>The callsign whose cell carries the mark.</summary>
    internal string? TestMarkedCall => _mark;

    /// <summary>
    /// Centre of the globe rectangle with integer halving: a 13 px globe at X 214 centres at 220.
    /// </summary>
    internal Point? TestGlobeCenter(string call) => TestCallLayout(call) is { } lay ? new Point(lay.Globe.X + lay.Globe.Width / 2, lay.Globe.Y + lay.Globe.Height / 2) : null;

    /// <summary>Whether the LoTW square is drawn for a call — null if it is not in the list.</summary>
    internal bool? TestLotwSquare(string call)
    {
        // Returns null when the call has no row. Otherwise it is true only when IsLotw is set and
        // returns true, the same test DrawSub uses.
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return IsLotw?.Invoke(e.Call) == true;
        return null;
    }

    /// <summary>
    /// Reads subitem 2, the Call column, whose Font RefreshList sets to _boldFont for friends.
    /// </summary>
    internal bool? TestCallBold(string call)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return it.SubItems[2].Font?.Bold ?? false;
        return null;
    }

    /// <summary>
    /// Subitem 3 is the Mode column, holding RttyText or CW.
    /// </summary>
    internal string? TestModeText(string call)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return it.SubItems[3].Text;
        return null;
    }

    internal Label FriendLegendLabel => _friendLbl;

    /// <summary>Whether QRZ confirmed a QSO with the call.</summary>
    public Func<string, bool>? IsQrzConfirmed { get; set; }

    /// <summary>Shows the QRZ entry of the colour legend.</summary>
    public bool QrzLegend { get => _qrzLbl.Visible; set => _qrzLbl.Visible = value; }

    internal Label LotwLegendLabel => _lotwLbl;

    /// <summary>
    /// Runs the same CellColors choice as DrawSub, so a marked call reports the mark background
    /// with dark text.
    /// </summary>
    internal (Color back, Color fore)? TestCallCell(string call)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is CallEntry e && string.Equals(e.Call, call, StringComparison.OrdinalIgnoreCase))
                return CellColors(it, CallCol, it.SubItems[CallCol].ForeColor);
        return null;
    }

    /// <summary>Legend entries actually shown, in layout order: (text, y, colour).</summary>
    internal IEnumerable<(string Text, int Top, Color Fore)> TestLegendRows()
        => _legendPanel?.Controls.Cast<Control>().Where(c => c.Visible).Select(c => (c.Text, c.Top, c.ForeColor))
            ?? Enumerable.Empty<(string, int, Color)>();

    /// <summary>How tall the legend is.</summary>
    internal int TestLegendHeight => _legendPanel?.Height ?? 0;

    /// <summary>Each visible legend entry: text, colour, bold, its bounds in the panel, and whether
    /// it fits (no clipping at the panel edge).</summary>
    internal IEnumerable<(string Text, Color Fore, bool Bold, Rectangle Bounds, bool FitsPanel)> TestLegend()
        => _legendPanel?.Controls.Cast<Control>().Where(c => c.Visible).Select(c => (c.Text, c.ForeColor, c.Font.Bold,
            c.Bounds, c.Right <= _legendPanel.ClientSize.Width && c.Bottom <= _legendPanel.ClientSize.Height
             && c.Width >= c.PreferredSize.Width))
            ?? Enumerable.Empty<(string, Color, bool, Rectangle, bool)>();

    /// <summary>The list's row height.</summary>
    internal int TestRowHeight => _list.Items.Count > 0 ? _list.GetItemRect(0).Height : 0;

    internal ListView TestListView => _list;

    internal bool TestN1mmList => _n1mmList;
    internal bool TestN1mmRestore => _n1mmRestore;
    internal bool TestN1mmNoticeVisible => _n1mmNotice.Visible;
    internal string TestN1mmNoticeText => _n1mmNotice.Text;
    internal bool TestRestoreBlinkOn => _restoreBlink.Enabled;
    internal int TestRestoreBlinkMs => _restoreBlink.Interval;
    internal Color TestNoticeForeColor => _n1mmNotice.ForeColor;

    /// <summary>
    /// Steps the blink only while its timer runs, as a real tick would.
    /// </summary>
    internal void TestRestoreBlinkTick()
    {
        if (_restoreBlink.Enabled) BlinkRestore();
    }

    internal int TestListCount => _list.Items.Count;

    /// <summary>
    /// True before the tiles exist. Afterwards it is true only when FILTER, CALL and CONT are all
    /// available, which SyncListTiles allows only while no lock is on.
    /// </summary>
    internal bool TestFilterTilesEnabled
        => !_lt.TryGetValue("FILTER", out var t) || t.Available && _lt["CALL"].Available && _lt["CONT"].Available;

    /// <summary>
    /// HOLD and DEL become unavailable only during the restore wait, not during the plain lock.
    /// </summary>
    internal bool TestHoldDelEnabled
        => !_lt.TryGetValue("HOLD", out var t) || t.Available && _lt["DEL"].Available;

    internal bool TestOnlyEnabled => _chkOnly.Enabled;
    internal bool TestDxCqEnabled => _chkDx.Enabled && _chkCq.Enabled;
    internal bool TestListLocked => ListLocked;

    internal IEnumerable<string> TestLegendTexts()
        => _legendPanel?.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text)
            ?? Enumerable.Empty<string>();

    /// <summary>True while N1MM+ holds the spots or the restore is pending.</summary>
    private bool ListLocked => _n1mmList || _n1mmRestore;

    /// <summary>True while the list is locked to N1MM+ spot traffic.</summary>
    private bool _n1mmList;

    /// <summary>True after RENRERA-Skimmer sent WINDOW RESTORE and is waiting for N1MM+ to hand it back.</summary>
    private bool _n1mmRestore;
    /// <summary>
    /// Both notice texts also appear in the hint line. SyncListTiles picks the restore text over
    /// the lock text when both flags are set.
    /// </summary>
    internal const string N1mmNoticeText = "Spots sent to N1MM+";
    internal const string RestoreNoticeText = "WAIT - RESTORE RENRERA-SKIMMER";

    /// <summary>In-window colour legend.</summary>
    private FlowLayoutPanel? _legendPanel;

    /// <summary>The skimmer's call list view.</summary>
    private readonly DbListView _list;   // double buffered, row invalidation for hover and mark

    /// <summary>Blink while RENRERA-Skimmer waits for N1MM+ RESTORE DONE.</summary>
    private bool _restoreBlinkLit = true;
    /// <summary>
    /// 500 ms half period: BlinkRestore alternates the notice text between FreqColor and the
    /// notice's own background, so the text vanishes on every other tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _restoreBlink = new() { Interval = 500 };
    /// <summary>
    /// Fills the list frame and is brought in front of the list while locked; it starts hidden.
    /// </summary>
    private readonly Label _n1mmNotice = new()
    {
        Text = N1mmNoticeText,
        Visible = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        AutoSize = false,
        BackColor = Color.FromArgb(16, 20, 16),
        ForeColor = FreqColor,
        Font = new Font("Segoe UI", 11f),
    };

    // Spot source colour legend (what each foreground means).
    private readonly Label _friendLbl = new()
    {
        Text = "friend",
        AutoSize = true,
        ForeColor = SkimmerView.KnownColor,
        Padding = new Padding(0, 3, 6, 0),
    };
    /// <summary>
    /// Shown only when the owner sets QrzLegend.
    /// </summary>
    private readonly Label _qrzLbl = new()
    {
        Text = "QRZ",
        AutoSize = true,
        ForeColor = QrzColor,
        Padding = new Padding(0, 3, 6, 0),
        Visible = false,
    };
    /// <summary>
    /// SquareLegend recomputes its left padding whenever its font changes, so the 12 px set here
    /// holds only until the list font is assigned.
    /// </summary>
    private readonly Label _lotwLbl = new SquareLegend()
    {
        Text = "= LoTW",
        AutoSize = true,
        ForeColor = LotwBg,
        Padding = new Padding(12, 3, 6, 0),
    };
    /// <summary>
    /// Incremented for every entry hidden by CallShade.Hidden in each rebuild. It is never reset
    /// here, so it counts across refreshes.
    /// </summary>
    internal int TestHidden;      // rows left out by their shade, for the tests
    /// <summary>
    /// Shared bold font for friend calls and for the friend legend entry; FormClosed disposes it.
    /// </summary>
    private readonly Font _boldFont = new("Consolas", 10f, FontStyle.Bold);
    /// <summary>
    /// Set while code writes the Call column width, so ColumnWidthChanged does not treat that write
    /// as a user drag.
    /// </summary>
    private bool _settingCallWidth;
    /// <summary>
    /// The width last reported to, or set by, the owner. A change is reported only when the current
    /// width differs from it.
    /// </summary>
    private int _lastCallWidth = DefaultCallColPx;
    /// <summary>
    /// Debounce for user drags of the Call column. Each width change restarts it, so
    /// CallColumnWidthChanged fires once after the drag settles.
    /// </summary>
    private readonly System.Windows.Forms.Timer _callWidthTimer = new() { Interval = MaxCallColPx };

    /// <summary>Column index of "Call" in the view.</summary>
    private const int CallCol = 2;

    /// <summary>New windows default the Call column to this width.</summary>
    private const int DefaultCallColPx = 130;
    /// <summary>
    /// User drags and CallColumnWidth writes are both clamped to this range.
    /// </summary>
    private const int MinCallColPx = 40;
    private const int MaxCallColPx = 600;

    public int CallColumnWidth
    {
        get => _list.Columns[CallCol].Width;
        set
        {
            // Zero or a negative value means no saved width and gives the default. Examples: 0
            // becomes 130, 20 becomes 40, and 900 becomes 600.
            int w = value <= 0 ? DefaultCallColPx : Math.Clamp(value, MinCallColPx, MaxCallColPx);
            // This guard stops the ColumnWidthChanged handler from clamping again or starting the
            // debounce for this write.
            _settingCallWidth = true;
            try { _list.Columns[CallCol].Width = w; }
            finally { _settingCallWidth = false; }
            // Recording the width here means a width the owner sets is never echoed back through
            // CallColumnWidthChanged.
            _lastCallWidth = w;
        }
    }

    public event Action<int>? CallColumnWidthChanged;
    /// <summary>
    /// Optional per-entry colour for the Call column. RefreshList ignores it when it returns an
    /// empty colour or one of the three shade colours.
    /// </summary>
    private readonly Func<CallEntry, Color>? _colorOf;
    /// <summary>
    /// Hidden HOLD value in minutes, from 1 to 240. The HOLD tile steps it, and its ValueChanged
    /// handler pushes the value into CallList.ExpiryMinutes.
    /// </summary>
    private readonly NumericUpDown _numExpiry = new() { Minimum = 1, Maximum = 240, Width = 55, Value = 10 };

    private const string TitleText = "RENRERA-Skimmer – Callsigns";
    /// <summary>
    /// Starts at -1 so the first refresh always writes the count into the title.
    /// </summary>
    private int _shownCount = -1;
    private Panel? _topBar;

    /// <summary>
    /// Sort column, keyed by header Name; _desc holds the direction. The starting order is Freq,
    /// descending.
    /// </summary>
    private string _sortCol = "Freq";
    /// <summary>
    /// Header captions without sort arrows, keyed by column Name, so UpdateSortGlyph never appends
    /// a second arrow.
    /// </summary>
    private readonly Dictionary<string, string> _colBase = new();
    private bool _desc = true;
    /// <summary>
    /// CallList.Version at the last rebuild. Together with _lastFull it lets unforced refreshes
    /// skip when nothing has changed.
    /// </summary>
    private long _shownVersion = -1;
    private DateTime _lastFull;
    private readonly HoverFreeze _freeze = new();

    private void UpdateSortGlyph()
    {
        foreach (ColumnHeader col in _list.Columns)
        {
            string key = col.Name ?? "";
            // Each pass starts from the stored caption, so switching columns moves the arrow
            // instead of leaving an old one behind. The header text is written only when it
            // actually changes.
            string text = _colBase.TryGetValue(key, out var b) ? b : col.Text;
            string want = key == _sortCol ? text + (_desc ? " ▼" : " ▲") : text;
            if (col.Text != want) col.Text = want;
        }
    }

    internal string[] TestHeaderTexts => _list.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray();

    /// <summary>
    /// Uses the same rule as a header click: the current column flips direction, and a new column
    /// starts descending for Freq and UTC and ascending for the rest.
    /// </summary>
    internal void TestSortBy(string col)
    {
        if (col == _sortCol) _desc = !_desc;
        else { _sortCol = col; _desc = col == "Freq" || col == "UTC"; }
        UpdateSortGlyph();
        RefreshList(force: true);
    }

    /// <summary>
    /// Tests the pointer in list client coordinates. A hidden list never counts as being under the
    /// pointer.
    /// </summary>
    private bool PointerInside => _list.Visible && _list.ClientRectangle.Contains(_list.PointToClient(Cursor.Position));

    /// <summary>The list holds still while the pointer rests on it or it was just scrolled.</summary>
    private bool Frozen => _freeze.Frozen(DateTime.UtcNow, _freeze.Hover && PointerInside);

    // -------- the filter tiles --------
    //
    // Toggle tiles colour when on, so ON/OFF is the one thing the eye reads.
    // The list rebuilds on a 1 s timer, so nothing repaints tiles per decode.

    private static readonly Color RowBg = Color.FromArgb(16, 20, 16);
    /// <summary>
    /// Background of the marked row; CellColors pairs it with near-black text.
    /// </summary>
    private static readonly Color MarkBg = Color.FromArgb(255, 221, 0);   // popup pin colour; text goes dark on it
    private static readonly Color UpColor = Color.FromArgb(0, 230, 255);
    public static readonly Color RyColor = Color.FromArgb(0, 212, 184);   // RTTY
    public static readonly Color LotwBg = Color.FromArgb(255, 236, 120);  // LoTW confirmed (muted pastel yellow)
    public static readonly Color LotwFg = Color.FromArgb(0, 0, 139);      // dark blue
    public static readonly Color QrzColor = Color.FromArgb(110, 220, 40); // QRZ confirmed
    internal static readonly Color MapMarkColor = Color.FromArgb(255, 208, 0);   // the popup's Map button, solid

    // Shared with the status bar and the popups.
    internal static readonly Color FreqColor = Color.FromArgb(StyleA2.Freq.Item1, StyleA2.Freq.Item2, StyleA2.Freq.Item3);

    /// <summary>
    /// The order used when the hint line lists the chosen continents.
    /// </summary>
    private static readonly string[] AllContinents = { "EU", "AF", "AS", "NA", "SA", "OC" };
    private static readonly Color CallBoxBg = Color.FromArgb(32, 48, 52);

    /// <summary>
    /// Row events carry the row's CallEntry. The right-click events carry a screen point the owner
    /// can use to place a menu.
    /// </summary>
    public event Action<CallEntry>? EntryClicked;
    public event Action<CallEntry>? EntryDoubleClicked;
    public event Action? ClearClicked;
    public event Action? EmptyDoubleClicked;            // empty list space
    public event Action<CallEntry, Point>? EntryRightClicked;
    public event Action<Point>? EmptyRightClicked;      // screen point

    private readonly Label _manualLbl = new()
    {
        Text = "set",
        AutoSize = true,
        ForeColor = Color.FromArgb(255, 64, 255),
        Padding = new Padding(0, 3, 6, 0),
    };

    /// <summary>
    /// Colour of the "set" legend entry only; row colours come from _colorOf or from the shades.
    /// </summary>
    public Color ManualColor { get => _manualLbl.ForeColor; set => _manualLbl.ForeColor = value; }

    /// <summary>
    /// Consulted only while DX only is checked. When it is null, the DX filter lets every entry
    /// through.
    /// </summary>
    public Func<CallEntry, bool>? IsDx { get; set; }

    /// <summary>
    /// Hidden state behind the FILTER menu's DX ONLY and CQ ONLY toggles. Their CheckedChanged
    /// handlers raise the events and rebuild the list.
    /// </summary>
    private readonly CheckBox _chkDx = new() { Text = "DX only", AutoSize = true, Padding = new Padding(8, 3, 0, 0) };
    private readonly CheckBox _chkCq = new() { Text = "CQ only", AutoSize = true, Padding = new Padding(8, 3, 0, 0) };

    public bool DxOnly { get => _chkDx.Checked; set => _chkDx.Checked = value; }

    public event Action<bool>? DxOnlyChanged;

    public bool CqOnly { get => _chkCq.Checked; set => _chkCq.Checked = value; }

    public event Action<bool>? CqOnlyChanged;

    // The checkboxes stay (hidden) as the state behind the filter tiles.
    private readonly CheckBox _chkOnly = new() { Text = "Calls only", AutoSize = true, Padding = new Padding(8, 3, 0, 0) };
    private bool _settingOnly;   // setting Calls only from outside must not loop back out

    public bool OnlyCalls
    {
        get => _chkOnly.Checked;
        set
        {
            // The guard keeps the CheckedChanged handler from raising OnlyCallsChanged for a value
            // the owner set itself. The tiles and the ESC row still sync.
            _settingOnly = true;
            try { _chkOnly.Checked = value; }
            finally { _settingOnly = false; }
            // Runs even when the value did not change and CheckedChanged therefore did not fire,
            // so the ESC row always matches OnlyCalls afterwards.
            SyncEscBar();
        }
    }

    public event Action<bool>? OnlyCallsChanged;

    // Own title bar with Dock and Close buttons.
    private readonly CaptionButton _btnDock = new(CaptionButton.Kind.Dock);
    private readonly CaptionButton _btnClose = new(CaptionButton.Kind.Close);
    private readonly Panel _title = new() { Dock = DockStyle.Top };
    private readonly Label _titleLbl = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(6, 0, 0, 0),
    };
    private bool _docked;
    private readonly ToolTip _dockTip = new();
    /// <summary>
    /// The row under the pointer. MouseMove and MouseLeave repaint the old and new hot rows through
    /// it.
    /// </summary>
    private ListViewItem? _hotItem;
    /// <summary>
    /// Tick time of the last left release on empty space, or 0 when no pair is pending. _emptyPt
    /// holds where that release happened.
    /// </summary>
    private long _emptyUp;
    private Point _emptyPt;

    public bool Docked
    {
        get => _docked;
        // Updates the button glyph and its tooltip along with the flag. The form does not dock
        // itself; DockClicked asks the owner to do it.
        set { _docked = value; _btnDock.Docked = value; _dockTip.SetToolTip(_btnDock, value ? "Undock (free window)" : "Dock to the main window"); }
    }

    public event Action? DockClicked;

    public event Action<double>? ExpiryChanged;

    /// <summary>
    /// Tiles in layout order for StudioBar. _lt finds the same tiles by key: CALL, FILTER, CONT,
    /// HOLD and DEL.
    /// </summary>
    private readonly List<PanelTile> _listTiles = new();
    private readonly Dictionary<string, PanelTile> _lt = new(StringComparer.Ordinal);
    private readonly Label _filterHint = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly TextBox _callBox = new() { Visible = false, BorderStyle = BorderStyle.FixedSingle };
    private readonly StudioBar.MenuToggle _menus = new();
    /// <summary>
    /// Bottom row holding the ESC button, shown only while Calls only is on.
    /// </summary>
    private readonly Panel _escBar = new() { Dock = DockStyle.Bottom, Visible = false };
    private readonly Button _escBtn = new() { Text = "ESC", FlatStyle = FlatStyle.Flat, AutoSize = false, Cursor = Cursors.Hand, TabStop = false };
    /// <summary>
    /// Trimmed call search text; it filters by a substring anywhere in the call.
    /// </summary>
    private string _callQuery = "";
    /// <summary>
    /// Prefix filter, trimmed and upper-cased, matched at the start of the call.
    /// </summary>
    private string _prefix = "";
    /// <summary>
    /// CW ONLY and RTTY ONLY are set from the FILTER menu, which clears the other flag when one is
    /// turned on.
    /// </summary>
    private bool _cwOnly;
    private bool _rttyOnly;
    private bool _lotwOnly;
    /// <summary>
    /// Whether the search was opened from the CALL tile. The box can stay visible with the search
    /// closed while a query remains.
    /// </summary>
    private bool _searchOpen;
    /// <summary>
    /// Starts with all six continents, which ContinentOn treats as no region filter.
    /// </summary>
    private readonly HashSet<string> _continents = new(StringComparer.OrdinalIgnoreCase) { "EU", "AF", "AS", "NA", "SA", "OC" };
    private Panel? _contPanel;
    private readonly List<CheckBox> _contBoxes = new();

    /// <summary>
    /// ListView with double buffering, because every cell is owner-drawn and rows are invalidated
    /// often for hover, mark and flash.
    /// </summary>
    private sealed class DbListView : ListView
    {
        public DbListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        public void RaiseKeyDown(KeyEventArgs e) => OnKeyDown(e);

        /// <summary>Repaints one full row (null or a foreign item is ignored).</summary>
        public void InvalidateRow(ListViewItem? it)
        {
            // Skips removed items (Index below 0) and items of another list, so stale cached rows
            // such as _hotItem can be passed without effect.
            if (it is null || !ReferenceEquals(it.ListView, this) || it.Index < 0) return;
            var r = it.Bounds;
            Invalidate(new Rectangle(0, r.Top, ClientSize.Width, r.Height));
        }
    }

    /// <summary>Legend label with a filled square in its foreground colour before the text.</summary>
    internal sealed class SquareLegend : Label
    {
        /// <summary>
        /// Side of the square: 45 % of the font height, at least 6 px. A 15 px font gives 7.
        /// </summary>
        internal int Square => Math.Max(6, (int)Math.Round(Font.Height * 0.45));

        internal bool SquareDrawn { get; private set; }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // A left padding of one and a half squares plus 1 px keeps the text clear of the
            // square: Square 7 gives 7 + 3 + 1 = 11.
            Padding = new Padding(Square + Square / 2 + 1, Padding.Top, Padding.Right, Padding.Bottom);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int sq = Square;
            // The square is centred on one line of text below the top padding, not on the whole
            // label.
            int textH = TextRenderer.MeasureText("X", Font).Height;
            using var brush = new SolidBrush(ForeColor);
            e.Graphics.FillRectangle(brush, 1, Padding.Top + (textH - sq) / 2, sq, sq);
            SquareDrawn = true;
        }
    }

    private sealed class CaptionButton : Control   // owner-drawn caption button
    {
        public enum Kind { Dock, Close }
        /// <summary>
        /// Looked up once per process. A null value selects the hand-drawn glyphs in OnPaint.
        /// </summary>
        private static readonly string? IconFont = FindIconFont();
        private readonly Kind _kind;
        private bool _hot, _pressed, _dockedState;
        private Font? _icon;

        public bool Docked { get => _dockedState; set { _dockedState = value; Invalidate(); } }

        public CaptionButton(Kind k)
        {
            _kind = k;
            TabStop = false;
            Cursor = Cursors.Default;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        private static string? FindIconFont()
        {
            foreach (string name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })   // Win11 first, then Win10
            {
                try
                {
                    using Font f = new(name, 8f);
                    // A Font created for a family that is not installed comes back with a
                    // substituted family, so comparing Name tells whether the requested family
                    // exists.
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                        return name;
                }
                catch (Exception ex) { DaldeLia.Core.Diagnostics.ZbLog.Ignored("CallListForm.FindIconFont", ex); }
            }
            return null;
        }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving the button also clears the pressed state, so dragging off it and releasing
        /// elsewhere does not leave it drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hot = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _icon?.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = ClientRectangle;
            bool isClose = _kind == Kind.Close;
            // The background depends on hover and press. When not hovered, it takes the parent's
            // colour so the button blends into the title bar.
            Color back = _hot
                ? (isClose ? (_pressed ? Color.FromArgb(241, 112, 122) : Color.FromArgb(232, 17, 35)) : (_pressed ? Color.FromArgb(204, 204, 204) : Color.FromArgb(229, 229, 229)))
                : (Parent?.BackColor ?? SystemColors.Window);
            Color fore = isClose && _hot ? Color.White : SystemColors.WindowText;
            using (var brush = new SolidBrush(back))
                g.FillRectangle(brush, r);

            if (IconFont is not null)
            {
                // Created lazily at the first paint from the client height, at 36 % of it and at
                // least 7 px, then kept until Dispose. A later resize does not rescale it.
                _icon ??= new Font(IconFont, Math.Max(7f, r.Height * 0.36f), GraphicsUnit.Pixel);
                string glyph = isClose ? "\uE8BB" : (_dockedState ? "\uE8A7" : "\uE90D");   // Close / docked / undocked
                TextRenderer.DrawText(g, glyph, _icon, r, fore, back,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return;
            }

            // No icon font: draw the glyphs by hand.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(fore, 1.2f);
            // The glyph box is two fifths of the height, at least 8 px, and centred in the button;
            // a 22 px button gives 8.
            int mr = Math.Max(8, r.Height * 2 / 5);
            int mx = r.X + (r.Width - mr) / 2, my = r.Y + (r.Height - mr) / 2;
            if (isClose)
            {
                g.DrawLine(pen, mx, my, mx + mr, my + mr);
                g.DrawLine(pen, mx + mr, my, mx, my + mr);
            }
            else if (_dockedState)                       // window with an arrow pointing out: undock
            {
                g.DrawRectangle(pen, mx, my, mr, mr);
                g.DrawLine(pen, mx + mr / 2, my + mr / 2, mx + mr + 2, my - 2);
                g.DrawLine(pen, mx + mr - 2, my - 2, mx + mr + 2, my - 2);        // arrow head
                g.DrawLine(pen, mx + mr + 2, my - 2, mx + mr + 2, my + 2);
            }
            else
            {
                g.DrawRectangle(pen, mx, my, mr, mr);
                using var fill = new SolidBrush(fore);                            // filled strip: dock
                g.FillRectangle(fill, mx + mr * 2 / 3, my, mr - mr * 2 / 3 + 1, mr + 1);
            }
        }
    }

    private readonly System.Windows.Forms.Timer _timer;
    private readonly CallList _calls;
    private readonly Func<double, string> _formatFreq;

    /// <summary>
    /// Builds the whole window: list columns and their handlers, the hidden state controls, the
    /// tile bar, title bar, legend and notice. The refresh timer starts only once the form is
    /// shown.
    /// </summary>
    public CallListForm(CallList calls, Func<double, string> formatFreq, double expiryMin, Func<CallEntry, Color>? colorOf = null)
    {
        _calls = calls;
        _formatFreq = formatFreq;
        _colorOf = colorOf;
        Text = "";                                       // the own title bar shows the caption
        ControlBox = false;
        Icon = AppIcon.Get();
        Width = 480; Height = 560;
        StartPosition = FormStartPosition.Manual;        // the caller places us near the main window
        ShowInTaskbar = false;                           // the main window already represents the skimmer there
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        // Clamping before the cast keeps an out-of-range expiry from making NumericUpDown reject
        // the value.
        _numExpiry.Value = (decimal)Math.Clamp(expiryMin, 1, 240);

        // With OwnerDraw on and DrawItem declining default drawing, DrawSub paints every cell.
        _list = new DbListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,       // keep the highlight even when unfocused
            MultiSelect = false,
            Font = new Font("Consolas", 10f),
            BackColor = Color.FromArgb(16, 20, 16),
            ForeColor = Color.FromArgb(200, 235, 200),
            HeaderStyle = ColumnHeaderStyle.Clickable,
            ShowItemToolTips = true,
            OwnerDraw = true,
        };
        // Subitem order: Freq UTC Call Mode SNR WpM CQ.
        _list.Columns.Add("Freq", "Frequency", 95, HorizontalAlignment.Right, "");
        _list.Columns.Add("UTC", "UTC", 55, HorizontalAlignment.Left, "");
        _list.Columns.Add("Call", "Call", DefaultCallColPx, HorizontalAlignment.Left, "");
        _list.Columns.Add("Mode", "Mode", 52, HorizontalAlignment.Center, "");
        _list.Columns.Add("SNR", "SNR", 40, HorizontalAlignment.Right, "");
        _list.Columns.Add("WpM", "WpM", 40, HorizontalAlignment.Right, "");
        _list.Columns.Add("CQ", "CQ", 70, HorizontalAlignment.Center, "");
        // Records the plain captions before UpdateSortGlyph adds the arrow to Frequency.
        foreach (ColumnHeader col in _list.Columns)
            _colBase[col.Name ?? ""] = col.Text;
        UpdateSortGlyph();
        _list.ColumnWidthChanged += (_, e) =>
        {
            // Only user changes to the Call column matter here; writes made under
            // _settingCallWidth are skipped.
            if (e.ColumnIndex != CallCol || _settingCallWidth) return;
            int w = _list.Columns[CallCol].Width;
            // A drag past the range snaps back; widening to 700 resets the column to 600.
            int clamped = Math.Clamp(w, MinCallColPx, MaxCallColPx);
            if (clamped != w)
            {
                _settingCallWidth = true;
                try { _list.Columns[CallCol].Width = clamped; }
                finally { _settingCallWidth = false; }
            }
            // Each change away from the reported width restarts the debounce, so only the final
            // width of a drag is reported.
            if (clamped != _lastCallWidth)
            {
                _callWidthTimer.Stop();
                _callWidthTimer.Start();
            }
        };
        _callWidthTimer.Tick += (_, _) =>
        {
            // One-shot: the timer stops itself, and the width is reported only if it still differs
            // from the last reported one.
            _callWidthTimer.Stop();
            int w = _list.Columns[CallCol].Width;
            if (w != _lastCallWidth)
            {
                _lastCallWidth = w;
                CallColumnWidthChanged?.Invoke(w);
            }
        };

        // Every cell is drawn by hand.
        _list.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        _list.DrawItem += (_, e) => e.DrawDefault = false;
        _list.DrawSubItem += DrawSub;
        _list.MouseMove += (_, e) =>
        {
            _freeze.Enter();   // a pointer that never fired MouseEnter still has to freeze the list
            var it = _list.GetItemAt(e.X, e.Y);
            // Moving within one row does nothing. Only when the row under the pointer changes are
            // the old and new rows repainted.
            if (ReferenceEquals(it, _hotItem)) return;
            _list.InvalidateRow(_hotItem);
            _hotItem = it;
            _list.InvalidateRow(it);
        };
        _list.ItemSelectionChanged += (_, e) => _list.InvalidateRow(e.Item);

        // Each of the DX and CQ checkboxes tells the owner, rebuilds the list and resyncs the
        // tiles. Calls only filters no rows, so its handler only syncs the tiles and the ESC row.
        _chkDx.CheckedChanged += (_, _) =>
        {
            DxOnlyChanged?.Invoke(_chkDx.Checked);
            RefreshList(force: true);
            SyncListTiles();
        };
        _chkCq.CheckedChanged += (_, _) =>
        {
            CqOnlyChanged?.Invoke(_chkCq.Checked);
            RefreshList(force: true);
            SyncListTiles();
        };
        _chkOnly.CheckedChanged += (_, _) =>
        {
            // Only changes not made through OnlyCalls are reported, because that setter raises
            // _settingOnly.
            if (!_settingOnly) OnlyCallsChanged?.Invoke(_chkOnly.Checked);
            SyncListTiles();
            SyncEscBar();
        };

        // The filter tiles replace the former row of checkboxes; the boxes stay hidden as state.
        _dockTip.SetToolTip(_chkOnly, "Calls only: only this list stays visible (Ctrl+O).\nBack: uncheck, Ctrl+O, or click RENRERA-Skimmer on the taskbar.");
        // The hidden panel parents the state controls so they exist and raise events without being
        // shown; the FILTER menu and the HOLD tile drive them.
        var hide = new Panel { Visible = false, Size = new Size(1, 1) };   // host for the kept checkboxes + the expiry
        hide.Controls.AddRange(new Control[] { _numExpiry, _chkDx, _chkCq, _chkOnly });
        Controls.Add(hide);

        var panel = BuildListBar();
        // KeyPreview lets the form see Esc and Ctrl+O before the focused child does.
        KeyPreview = true;
        // Esc leaves the Calls-only view; Ctrl+O toggles it. Nothing while N1MM+ holds the list.
        KeyDown += (_, e) =>
        {
            if (ListLocked) return;
            // Esc is left to the search box while it has focus; there it clears the text and
            // closes the search.
            if (e.KeyCode == Keys.Escape && OnlyCalls && !_callBox.Focused)
            { e.Handled = e.SuppressKeyPress = true; OnlyCallsChanged?.Invoke(false); return; }
            if (e.KeyData != (Keys.Control | Keys.O)) return;
            e.Handled = e.SuppressKeyPress = true;
            // Asks the owner to flip Calls only. The checkbox itself changes only when the owner
            // writes OnlyCalls back.
            OnlyCallsChanged?.Invoke(!_chkOnly.Checked);
        };

        // -------- own title bar --------
        int titleH = Math.Max(22, SystemInformation.ToolWindowCaptionHeight + 2);

        _title.Height = titleH;
        _title.BackColor = SystemColors.Window;
        _titleLbl.Text = TitleText;
        _titleLbl.Font = new Font("Segoe UI", 9f);
        _titleLbl.ForeColor = SystemColors.WindowText;
        // The buttons are 1.6 times as wide as the bar is high, so a 22 px bar gives 35 px
        // buttons.
        var btnSize = new Size((int)Math.Round(titleH * 1.6), titleH);   // same height as the bar
        _btnClose.Size = btnSize;  _btnClose.Dock = DockStyle.Right;
        _btnDock.Size = btnSize;   _btnDock.Dock = DockStyle.Right;
        // Docking takes controls from the last added backwards, so Close docks rightmost, Dock
        // sits to its left, and the label fills the rest.
        _title.Controls.Add(_titleLbl);
        _title.Controls.Add(_btnDock);
        _title.Controls.Add(_btnClose);

        _btnDock.Click += (_, _) => DockClicked?.Invoke();
        // Closing the form here also runs the FormClosing handler, which flushes any pending
        // column width.
        _btnClose.Click += (_, _) => Close();
        _dockTip.SetToolTip(_btnClose, "Close");
        Point? drag = null;   // pointer offset of a manual drag where user32 is missing (not Windows)
        foreach (Control c in new Control[] { _title, _titleLbl })
        {
            c.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    try { ReleaseCapture(); SendMessage(Handle, 0x00A1, 0x0002, IntPtr.Zero); }   // WM_NCLBUTTONDOWN / HTCAPTION
                    catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
                    { drag = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top); }
            };
            // Applies the recorded offset so the window corner follows the pointer while the left
            // button is held.
            c.MouseMove += (_, e) => { if (drag is { } d && e.Button == MouseButtons.Left) Location = new Point(Cursor.Position.X - d.X, Cursor.Position.Y - d.Y); };
            c.MouseUp += (_, _) => drag = null;
        }
        // Setting Docked here gives the dock button its first glyph and tooltip.
        Docked = false;
        // ---- legend panel: colour keys, wrapping onto a second row ----
        const int legendH = 44;
        // Fixed height for two legend rows; the FlowLayoutPanel wraps the keys.
        var legend = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = legendH, WrapContents = true, Padding = new Padding(4, 2, 4, 0), BackColor = RowBg };
        void Key(string t, Color c, bool bold)
        {
            legend.Controls.Add(new Label { Text = t, AutoSize = true, ForeColor = c, Font = bold ? _boldFont : _list.Font, Padding = new Padding(0, 3, 6, 0) });
        }
        Key("known", SkimmerView.KnownColor, false);
        Key("decoded", SkimmerView.DecodedColor, false);
        Key("uncertain", SkimmerView.UncertainCallColor, false);
        _manualLbl.Font = _list.Font;
        // The flow break after "set" puts the LoTW and friend keys on the second row.
        legend.Controls.Add(_manualLbl); legend.SetFlowBreak(_manualLbl, true);
        _lotwLbl.Font = _list.Font;
        legend.Controls.Add(_lotwLbl);
        _friendLbl.Font = _boldFont;
        legend.Controls.Add(_friendLbl);
        _legendPanel = legend;
        // The list and the notice share one frame, so the notice can cover the list by z-order
        // alone.
        var frame = new Panel { Dock = DockStyle.Fill };
        frame.Controls.Add(_list);
        frame.Controls.Add(_n1mmNotice);
        // Docking follows the adding order in reverse. The ESC row lands at the very bottom under
        // the legend, the title bar at the very top above the tile bar, and the frame fills what
        // remains.
        Controls.Add(frame);
        _restoreBlink.Tick += (_, _) => BlinkRestore();
        Controls.Add(panel);
        Controls.Add(_title);
        Controls.Add(legend);
        Controls.Add(_escBar);       // the Calls-only view's escape row

        // The expiry is written into CallList before the forced refresh, so that refresh's Expire
        // call runs with the new value in place.
        _numExpiry.ValueChanged += (_, _) =>
        {
            _calls.ExpiryMinutes = (double)_numExpiry.Value;
            ExpiryChanged?.Invoke((double)_numExpiry.Value);
            RefreshList(force: true);
            SyncListTiles();
        };

        _list.ColumnClick += (_, e) =>
        {
            // Header clicks are ignored while locked, so the sort cannot change under the notice.
            if (ListLocked) return;
            string key = _list.Columns[e.Column].Name ?? "Freq";
            if (key == _sortCol) _desc = !_desc;
            else { _sortCol = key; _desc = key == "Freq" || key == "UTC"; }   // frequency high-to-low, time newest-first as the defaults
            UpdateSortGlyph();   // the arrow lives in the header text
            RefreshList(force: true);
        };

        _list.MouseClick += (_, e) => ListClick(e);

        _list.KeyDown += (_, e) =>   // Up/Down move the mark
        {
            if (e.Modifiers != Keys.None || e.KeyCode is not (Keys.Up or Keys.Down)) return;   // Ctrl+arrow etc. stay the list's
            e.Handled = e.SuppressKeyPress = true;
            // Marking the key Handled keeps the ListView from also moving its own focus and
            // selection.
            MoveMark(e.KeyCode == Keys.Down ? 1 : -1);
        };
        Activated += (_, _) =>               // keys belong to the list
        {
            // Focusing the list on activation lets Up and Down reach its KeyDown handler without a
            // click first.
            if (!_list.Focused) _list.Focus();
        };
        _list.MouseDoubleClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_list.GetItemAt(e.X, e.Y)?.Tag is CallEntry entry)
                EntryDoubleClicked?.Invoke(entry);
        };
        _list.MouseUp += (_, e) =>
        {
            // A release on a row, or with another button, resets the pairing. This keeps two
            // empty-space clicks separated by a row click from counting as a pair.
            if (e.Button != MouseButtons.Left || _list.GetItemAt(e.X, e.Y) is not null)
            { _emptyUp = 0; return; }

            // The ListView raises no double-click on empty space, so pair two
            // releases ourselves with the system's double-click time and size.
            long now = Environment.TickCount64;
            var dc = SystemInformation.DoubleClickSize;
            // Example: with a 500 ms double-click time, a second release 300 ms later and within
            // the double-click size fires EmptyDoubleClicked and resets. A release 700 ms later
            // starts a new pair instead.
            if (_emptyUp is not 0 && now - _emptyUp <= SystemInformation.DoubleClickTime
                && Math.Abs(e.X - _emptyPt.X) <= dc.Width && Math.Abs(e.Y - _emptyPt.Y) <= dc.Height)
            { _emptyUp = 0; if (!ListLocked) EmptyDoubleClicked?.Invoke(); }
            else { _emptyUp = now; _emptyPt = e.Location; }
        };
        _list.MouseUp += (_, e) =>
        {
            // Screen coordinates let the owner place a context menu at the pointer.
            if (e.Button == MouseButtons.Right && _list.GetItemAt(e.X, e.Y) is null && !ListLocked)
                EmptyRightClicked?.Invoke(_list.PointToScreen(e.Location));
        };
        _list.MouseEnter += (_, _) => { _freeze.Enter(); };
        _list.MouseLeave += (_, _) =>
        {
            _list.InvalidateRow(_hotItem);
            _hotItem = null;
            // MouseLeave can fire while the pointer is still over the list's client area; in that
            // case the hover freeze stays on.
            if (_list.ClientRectangle.Contains(_list.PointToClient(Cursor.Position))) return;
            _freeze.Leave();
            // Leaving the list catches up at once with a forced rebuild, unless a recent wheel
            // scroll still holds the list.
            if (!_freeze.Scrolling(DateTime.UtcNow)) RefreshList(force: true);
        };
        // Each wheel event tells HoverFreeze that a scroll happened, and Frozen then takes it into
        // account.
        _list.MouseWheel += (_, _) => _freeze.Scrolled(DateTime.UtcNow, 1.5);

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Unforced, so it yields to Frozen and to the version and 10 second check in RefreshList.
        _timer.Tick += (_, _) => RefreshList(force: false);
        // The first rebuild waits for Shown, so the timer never ticks before the window exists.
        Shown += (_, _) => { RefreshList(force: true); _timer.Start(); };
        FormClosing += (_, _) =>
        {
            // Flushes a pending debounced width now, because FormClosed disposes the debounce
            // timer.
            _callWidthTimer.Stop();
            int w = _list.Columns[CallCol].Width;
            if (w != _lastCallWidth)
            {
                _lastCallWidth = w;
                CallColumnWidthChanged?.Invoke(w);
            }
        };
        FormClosed += (_, _) =>
        {
            _restoreBlink.Stop();
            _restoreBlink.Dispose();
            _timer.Dispose();
            _callWidthTimer.Dispose();
            _boldFont.Dispose();
        };
    }

    /// <summary>Locks the list to N1MM+ spot traffic (or releases it).</summary>
    public void SetN1mmList(bool on)
    {
        // Switching the lock off goes through EndN1mmRestore, which clears both flags.
        if (!on) { EndN1mmRestore(); return; }
        // A lock that arrives during the restore wait ends the wait and its blink.
        _n1mmRestore = false;
        StopRestoreBlink();
        // Already locked: the UI is only reapplied, with no rebuild.
        if (_n1mmList) { ApplyN1mmListUi(); return; }
        _n1mmList = true;
        ApplyN1mmListUi();
        RefreshList(force: true);
    }

    public void BeginN1mmRestore()
    {
        // Sets the restore wait without touching _n1mmList; ListLocked is true either way.
        _n1mmRestore = true;
        ApplyN1mmListUi();
        RefreshList(force: true);
        // Update paints at once, so the restore notice is visible before the caller continues.
        Update();
    }

    public void EndN1mmRestore()
    {
        // With nothing to end, the UI is still reapplied, so the controls match the flags.
        if (!_n1mmRestore && !_n1mmList) { ApplyN1mmListUi(); return; }
        _n1mmRestore = false;
        _n1mmList = false;
        ApplyN1mmListUi();
        RefreshList(force: true);
    }

    private void BlinkRestore()
    {
        _restoreBlinkLit = !_restoreBlinkLit;
        // The off phase draws the text in the notice's own background colour, which hides the text
        // without hiding the label.
        _n1mmNotice.ForeColor = _restoreBlinkLit ? FreqColor : _n1mmNotice.BackColor;
    }

    private void StartRestoreBlink()
    {
        // Already blinking: the phase is left alone, so repeated calls do not restart it.
        if (_restoreBlink.Enabled) return;
        _restoreBlinkLit = true;
        _n1mmNotice.ForeColor = FreqColor;
        _restoreBlink.Start();
    }

    private void StopRestoreBlink()
    {
        if (_restoreBlink.Enabled) _restoreBlink.Stop();
        // Always ends lit, so a stopped blink never leaves the text invisible.
        _restoreBlinkLit = true;
        _n1mmNotice.ForeColor = FreqColor;
    }

    private void ApplyN1mmListUi()
    {
        bool locked = ListLocked;
        _chkDx.Enabled = _chkCq.Enabled = _chkOnly.Enabled = !locked;
        // Locking closes an open call search.
        if (locked && _searchOpen) HideSearch();
        _n1mmNotice.Text = _n1mmRestore ? RestoreNoticeText : N1mmNoticeText;
        _n1mmNotice.Visible = locked;
        // BringToFront covers the list inside the shared frame; SendToBack lets the list show
        // again.
        if (locked) _n1mmNotice.BringToFront();
        else _n1mmNotice.SendToBack();
        if (_n1mmRestore) StartRestoreBlink();
        else StopRestoreBlink();
        SyncListTiles();
    }

    /// <summary>Rebuilds the rows from the call list, reusing existing items; skipped while frozen unless forced.</summary>
    public void RefreshList(bool force)
    {
        // An unforced refresh does nothing while the list is frozen under the pointer or just
        // after a scroll.
        if (!force && Frozen) return;
        // Locked: the rows are cleared once and kept empty, the title shows 0, and the notice is
        // kept in front.
        if (ListLocked)
        {
            if (_list.Items.Count > 0)
            {
                _list.BeginUpdate();
                _list.Items.Clear();
                _list.EndUpdate();
            }
            _shownVersion = _calls.Version;
            _lastFull = DateTime.UtcNow;
            if (_shownCount != 0)
            {
                _shownCount = 0;
                _titleLbl.Text = TitleText + " (0)";
            }
            if (!_n1mmNotice.Visible)
            {
                _n1mmNotice.Visible = true;
                _n1mmNotice.BringToFront();
            }
            return;
        }
        // Unforced rebuilds are skipped while CallList.Version has not moved, but the list still
        // rebuilds at least every 10 s, so Expire runs on an idle list.
        if (!force && _calls.Version == _shownVersion && DateTime.UtcNow - _lastFull < TimeSpan.FromSeconds(10)) return;
        _calls.Expire(DateTime.UtcNow);
        _shownVersion = _calls.Version;
        _lastFull = DateTime.UtcNow;
        // The selection and the scroll position are carried across the rebuild by call name and by
        // top index.
        string? selected = _list.SelectedItems.Count > 0 ? (_list.SelectedItems[0].Tag as CallEntry)?.Call : null;
        int top = _list.TopItem?.Index ?? 0;
        _list.BeginUpdate();
        int n = 0;
        // Filters apply in this order: DX only (through IsDx), the CQ view, the tile filters, then
        // the shade. A manual entry survives a Hidden shade.
        foreach (var e in _calls.Sorted(_sortCol, _desc))
        {
            if (_chkDx.Checked && IsDx is not null && !IsDx(e)) continue;
            if (_chkCq.Checked && !CallList.InCqView(e)) continue;
            if (!PassesTileFilters(e)) continue;
            var shade = CallShades.Of(e.Call, e.Quality, IsQrzConfirmed);
            if (shade == CallShade.Hidden && !e.Manual) { TestHidden++; continue; }
            // The cell order matches the columns: Freq, UTC, Call, Mode, SNR, WpM, CQ. Manual
            // calls gain " ●" when spotted and " ○" otherwise. SNR is blank for NaN, and WpM is
            // blank for RTTY or 0. The CQ cell joins CqWord and UpWord with a space only when both
            // are present.
            string[] cells =
            {
                _formatFreq(e.FrequencyHz),
                e.LastUtc.ToString("HHmm", CultureInfo.InvariantCulture),
                e.Manual ? e.Call + (e.ManualSpotted ? " ●" : " ○") : e.Call,
                e.IsRtty ? RttyText : "CW",
                double.IsNaN(e.SnrDb) ? "" : e.SnrDb.ToString("F0", CultureInfo.InvariantCulture),
                e.Wpm > 0 && !e.IsRtty ? e.Wpm.ToString("F0", CultureInfo.InvariantCulture) : "",
                (e.Cq ? e.CqWord : "") + (e.UpWord != null ? (e.Cq ? " " : "") + e.UpWord : ""),
            };
            ListViewItem item;
            // Reuses the row at this position and writes only the texts that changed. Unchanged
            // cells do not repaint, and the row objects stay stable for _hotItem and _markItem.
            if (n < _list.Items.Count)
            {
                item = _list.Items[n];
                for (int i = 0; i < 7; i++)
                    if (item.SubItems[i].Text != cells[i]) item.SubItems[i].Text = cells[i];
                item.Tag = e;
            }
            else
            {
                // Positions beyond the current count get new items. Per-subitem style is needed
                // for the individual colours and fonts set below.
                item = new ListViewItem(cells) { Tag = e, UseItemStyleForSubItems = false };
                _list.Items.Add(item);
            }
            n++;
            // Set on reused rows too, not only on new ones, so the per-subitem colours and fonts
            // take effect.
            item.UseItemStyleForSubItems = false;
            // Rebinds the cached mark row to this rebuild's item for the marked call.
            if (_mark is not null && string.Equals(e.Call, _mark, StringComparison.OrdinalIgnoreCase)) _markItem = item;

            var callColor = _colorOf?.Invoke(e) ?? SkimmerView.ShadeColor(shade);
            // A supplier colour equal to a shade colour is replaced by this entry's own shade. A
            // supplier returning the known colour for an uncertain call therefore still shows the
            // uncertain colour.
            if (callColor.IsEmpty || callColor == SkimmerView.KnownColor || callColor == SkimmerView.DecodedColor || callColor == SkimmerView.UncertainCallColor)
                callColor = SkimmerView.ShadeColor(shade);
            if (item.SubItems[CallCol].ForeColor != callColor) item.SubItems[CallCol].ForeColor = callColor;
            var callFont = IsFriend?.Invoke(e.Call) ?? false ? _boldFont : _list.Font;   // friends draw bold
            if (!ReferenceEquals(item.SubItems[CallCol].Font, callFont)) item.SubItems[CallCol].Font = callFont;
            var cqColor = e.Cq ? Color.FromArgb(255, 170, 60) : _list.ForeColor;
            if (item.SubItems[6].ForeColor != cqColor) item.SubItems[6].ForeColor = cqColor;
            // Entries decoded only outside the visible range get dimmer text in the UTC, SNR and
            // WpM cells.
            var plain = e.FromVisible ? Color.FromArgb(200, 235, 200) : Color.FromArgb(150, 175, 150);
            // The three plain cells are always set together, so checking UTC alone tells whether
            // all three need updating.
            if (item.SubItems[1].ForeColor != plain)
            {
                item.SubItems[1].ForeColor = plain;
                item.SubItems[4].ForeColor = plain;
                item.SubItems[5].ForeColor = plain;
            }
            if (item.SubItems[0].ForeColor != FreqColor) item.SubItems[0].ForeColor = FreqColor;
            var modeColor = e.IsRtty ? RyColor : plain;
            if (item.SubItems[3].ForeColor != modeColor) item.SubItems[3].ForeColor = modeColor;
            var modeFont = _list.Font;
            if (!ReferenceEquals(item.SubItems[3].Font, modeFont)) item.SubItems[3].Font = modeFont;
            item.ToolTipText = $"{e.Call}: {(e.Manual ? e.ManualSpotted ? "set by hand and spotted – " : "set by hand – " : "")}{SkimmerView.QualityText(e.Quality, e.Call)}{(e.FromVisible ? "" : " – decoded only outside/invisible")}";
            // A case-sensitive comparison with the call selected before the rebuild; this restores
            // or clears each row's selection.
            bool sel = e.Call == selected;
            if (item.Selected != sel) item.Selected = sel;
        }
        while (_list.Items.Count > n) _list.Items.RemoveAt(_list.Items.Count - 1);
        if (_list.Items.Count > 0)
        {
            // Restores the old top row, clamped when the list got shorter: a top of 40 with 25
            // rows left scrolls to row 24.
            int want = Math.Min(top, _list.Items.Count - 1);
            if ((_list.TopItem?.Index ?? 0) != want) _list.TopItem = _list.Items[want];
        }
        // Drops the cached mark row if it left the list or now holds another call; _mark itself
        // stays set.
        if (_markItem is not null && (!ReferenceEquals(_markItem.ListView, _list) || !IsMarked(_markItem)))
            _markItem = null;
        _list.EndUpdate();
        int count = _list.Items.Count;
        // The title is rewritten only when the row count changes.
        if (count != _shownCount)
        {
            _shownCount = count;
            _titleLbl.Text = $"{TitleText} ({count})";
        }
    }

    /// <summary>The narrowest width at which the tile bar still fits.</summary>
    internal int BarMinWidth
    {
        get
        {
            // With all five tiles, the width comes from tile geometry: 8 twice, five times 68 and
            // four times 3, each scaled by StudioBar.Px. If Px returned its argument unchanged,
            // that would be 16 + 340 + 12 = 368.
            if (_listTiles.Count == 5)
                return StudioBar.Px(this, 8) * 2 + 5 * StudioBar.Px(this, 68) + 4 * StudioBar.Px(this, 3);
            // Otherwise it sums the bar's padding and, for each control, its margin plus its
            // preferred or fixed width.
            if (_topBar is not { } bar) return 0;
            int w = bar.Padding.Horizontal;
            foreach (Control c in bar.Controls)
                w += c.Margin.Horizontal + (c.AutoSize ? c.GetPreferredSize(Size.Empty).Width : c.Width);
            return w;
        }
    }

    private void ApplyMinWidth()
    {
        // The window chrome is the difference between the outer and client widths. The minimum
        // adds it, plus 2 px, so the client area can still hold the tile bar.
        int chrome = Width - ClientSize.Width;
        MinimumSize = new Size(BarMinWidth + chrome + 2, 120);
    }

    /// <summary>Width of all columns plus the vertical scroll bar.</summary>
    internal int ListWidth
    {
        get
        {
            // Leaves room for the vertical scroll bar plus 4 px before adding each column's width.
            int w = SystemInformation.VerticalScrollBarWidth + 4;
            foreach (ColumnHeader c in _list.Columns) w += c.Width;
            return w;
        }
    }

    private void FitWidthToList()
    {
        int chrome = Width - ClientSize.Width;
        // Only widens: a window already wider than the list and the bar is left alone.
        int want = Math.Max(BarMinWidth, ListWidth) + chrome;
        if (Width < want) Width = want;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ApplyMinWidth();
        FitWidthToList();
    }

    // Mono's Form raises no DPI change, so this is no override of it there.
    private void OnDpiChanged(DpiChangedEventArgs e)
    {
        BeginInvoke(new Action(ApplyMinWidth));
    }

    /// <summary>
    /// Marked rows get the mark background with near-black text in every column. Other cells use
    /// the row background and the given foreground.
    /// </summary>
    private (Color back, Color fore) CellColors(ListViewItem it, int col, Color fore)
        => IsMarked(it) ? (MarkBg, Color.FromArgb(20, 20, 20)) : (RowBg, fore);

    /// <summary>The LoTW square's side, scaled with the list's font.</summary>
    private int LotwSquareSize => Math.Max(6, (int)Math.Round(_list.Font.Height * 0.45));

    /// <summary>The globe's diameter, scaled with the font; click testing uses the same size.</summary>
    private int GlobeSize => Math.Max(9, (int)Math.Round(_list.Font.Height * 0.85));

    /// <summary>Horizontal layout of a callsign cell: where the text starts (past the LoTW square
    /// and the globe) and both bounds.</summary>
    private (int TextLeft, Rectangle Lotw, Rectangle Globe) CallLayout(Rectangle cell)
    {
        // Example with a 15 px font and a cell at X 200, Y 40, 20 px high: a 7 px square at (204,
        // 46), a 13 px globe at (214, 43), and text starting at 231.
        int lotw = LotwSquareSize;
        int glob = GlobeSize;
        int x = cell.X + 4;
        var sq = new Rectangle(x, cell.Y + (cell.Height - lotw) / 2, lotw, lotw);
        var gb = new Rectangle(sq.Right + 3, cell.Y + (cell.Height - glob) / 2, glob, glob);
        return (gb.Right + 4, sq, gb);
    }

    /// <summary>Moves the marked row by <paramref name="delta"/> rows, clamped at both ends;
    /// with no mark it starts at the first (down) or last (up) row.</summary>
    internal string? MoveMark(int delta)
    {
        // On an empty list or a zero step it returns null and keeps the mark.
        int count = _list.Items.Count;
        if (count == 0 || delta == 0) return null;
        // Starts from the cached row when it still belongs to the list and still matches;
        // otherwise it searches by name. A value of -1 means there is no current mark.
        int start = _markItem is not null && ReferenceEquals(_markItem.ListView, _list) && IsMarked(_markItem) ? _markItem.Index : -1;
        if (start < 0) foreach (ListViewItem it in _list.Items) if (IsMarked(it)) { start = it.Index; break; }
        // Example with 5 rows: with no mark, delta -1 goes to row 4. With the mark on row 4, delta
        // +1 stays on row 4 because of the clamp.
        int i = start < 0 ? (delta > 0 ? 0 : count - 1) : Math.Clamp(start + delta, 0, count - 1);
        var item = _list.Items[i];
        if (item.Tag is not CallEntry entry) return null;
        SetMark(item, entry.Call);
        if (!item.Selected) item.Selected = true;
        item.Focused = true;
        // Unlike SelectCall, a keyboard move scrolls even while Frozen, so the moved mark stays in
        // view.
        item.EnsureVisible();
        return entry.Call;
    }

    internal string? TestMark => _mark;
    internal int TestTopIndex => _list.TopItem?.Index ?? -1;
    internal int TestRowCount => _list.Items.Count;
    internal bool TestKey(Keys k)
    {
        // Raises the list's KeyDown directly and reports whether a handler took the key.
        var e = new KeyEventArgs(k);
        _list.RaiseKeyDown(e);
        return e.Handled;
    }

    /// <summary>A click on the list: the globe opens the map, otherwise the row is marked and reported.</summary>
    private void ListClick(MouseEventArgs e)
    {
        // Clicks do nothing while locked.
        if (ListLocked) return;
        var item = _list.GetItemAt(e.X, e.Y);
        if (item?.Tag is not CallEntry entry) return;
        // the globe's rectangle (with 2px slack) opens the map instead of just selecting
        if (e.Button == MouseButtons.Left && (IsListed?.Invoke(entry.Call) ?? false))
        {
            // Uses the same geometry as DrawSub, with 2 px added on every side of the globe for
            // the hit test.
            var gb = CallLayout(item.SubItems[CallCol].Bounds).Globe;
            gb.Inflate(2, 2);
            if (gb.Contains(e.Location)) { GlobeClicked?.Invoke(entry.Call); return; }
        }
        // Any other click marks the row. A right click also selects the row and reports a screen
        // point; a left click reports the entry.
        SetMark(item, entry.Call);
        if (e.Button == MouseButtons.Right)
        {
            item.Selected = true;
            EntryRightClicked?.Invoke(entry, _list.PointToScreen(e.Location));
        }
        else EntryClicked?.Invoke(entry);
    }

    /// <summary>
    /// Draws a blue disc with a white meridian ellipse and an equator line, outlined dark when
    /// marked and light otherwise. The caller's smoothing mode is restored afterwards.
    /// </summary>
    internal static void DrawGlobe(Graphics g, Rectangle r, bool marked)
    {
        var sm = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The diameter is the width minus 1, so the outline stays inside the rectangle.
        float x = r.X, y = r.Y, d = r.Width - 1;
        using (var blue = new SolidBrush(GlobeButton.GlobeBlue))
            g.FillEllipse(blue, x, y, d, d);
        // The line width grows with size: a 13 px globe (d = 12) gets 12/11, about 1.09, which is
        // raised to the 1.1 minimum.
        using (var line = new Pen(Color.White, Math.Max(1.1f, d / 11f)))
        {
            g.DrawEllipse(line, x + d * 0.28f, y + 0.5f, d * 0.44f, d - 1f);   // the meridian
            g.DrawLine(line, x + 1, y + d / 2, x + d - 1, y + d / 2);          // the equator
        }
        using (var edge = new Pen(marked ? Color.FromArgb(10, 40, 110) : Color.FromArgb(120, 180, 255), 1f))
            g.DrawEllipse(edge, x, y, d, d);
        g.SmoothingMode = sm;
    }

    private void DrawSub(object? sender, DrawListViewSubItemEventArgs e)
    {
        // Falls back to default drawing when the event carries no item or subitem.
        if (e.Item is null || e.SubItem is null) { e.DrawDefault = true; return; }
        var g = e.Graphics;
        var (back, fore) = CellColors(e.Item, e.ColumnIndex, e.SubItem.ForeColor);
        bool marked = IsMarked(e.Item);
        // Every cell fills its own background, because DrawItem draws nothing.
        using (var bg = new SolidBrush(back)) g.FillRectangle(bg, e.Bounds);
        var font = e.SubItem.Font ?? _list.Font;   // friends draw bold via the subitem font
        var col = _list.Columns[e.ColumnIndex];
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        // The text alignment follows the column header's alignment.
        flags |= col.TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
               : col.TextAlign == HorizontalAlignment.Right  ? TextFormatFlags.Right
               : TextFormatFlags.Left;
        var r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height);   // match the header's 4px text pad
        string text = e.SubItem.Text ?? "";
        // The CQ cell is drawn in two pieces only when an UP word exists; otherwise the joined
        // text goes through the normal draw at the end.
        if (e.ColumnIndex == 6 && text.Length > 0)     // CQ column: CQ word, then the UP word in cyan
        {
            if (e.Item.Tag is CallEntry ce && ce.UpWord != null)
            {
                string cq = ce.Cq ? ce.CqWord : "";
                string upTxt = (cq.Length > 0 ? " " : "") + ce.UpWord;
                var cqSz = cq.Length > 0 ? TextRenderer.MeasureText(g, cq, font, Size.Empty, TextFormatFlags.NoPadding) : Size.Empty;
                var upSz = TextRenderer.MeasureText(g, upTxt, font, Size.Empty, TextFormatFlags.NoPadding);
                // Both pieces are centred together: with r 62 px wide and widths of 16 and 30, the
                // CQ word starts 8 px in.
                int x = r.X + Math.Max(0, (r.Width - cqSz.Width - upSz.Width) / 2);
                if (cq.Length > 0)
                    TextRenderer.DrawText(g, cq, font, new Rectangle(x, r.Y, cqSz.Width + 1, r.Height),
                        marked ? Color.Black : fore, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, upTxt, font, new Rectangle(x + cqSz.Width, r.Y, upSz.Width + 1, r.Height),
                    marked ? Color.FromArgb(0, 110, 140) : UpColor, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                return;
            }
        }
        // Call column: LoTW square and globe before the text, and the map mark band.
        if (e.ColumnIndex == CallCol && e.Item.Tag is CallEntry menu)
        {
            // The same layout that ListClick uses for the globe hit test.
            var lay = CallLayout(e.Bounds);
            int textLeft = lay.TextLeft;
            var lotwRect = lay.Lotw;
            var globeRect = lay.Globe;
            if (IsLotw?.Invoke(menu.Call) == true)
            {
                using (var lb = new SolidBrush(LotwBg)) g.FillRectangle(lb, lotwRect);
                if (marked) using (var pen = new Pen(Color.FromArgb(90, 70, 0))) g.DrawRectangle(pen, lotwRect.X, lotwRect.Y, lotwRect.Width - 1, lotwRect.Height - 1);
            }
            // The globe is skipped when a narrow column would cut it off, but the text start still
            // moves past it.
            if (IsListed?.Invoke(menu.Call) == true && globeRect.Right <= e.Bounds.Right)
                DrawGlobe(g, globeRect, marked);
            r = new Rectangle(textLeft, r.Y, Math.Max(1, e.Bounds.Right - 4 - textLeft), r.Height);   // text starts past the square and the globe
            // For the map-marked call, the band draw replaces the normal text draw in this one
            // cell.
            if (_mapMark is not null && string.Equals(menu.Call, _mapMark, StringComparison.OrdinalIgnoreCase))
            {
                // The mark is drawn in the same paint as every other cell.
                var tr = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                // The band spans the text plus a few pixels, capped at the cell's right edge. Text
                // 50 px wide with TextLeft 231 and a cell right of 330 gives min(57, 100) = 57.
                var band = new Rectangle(lay.TextLeft - 3, e.Bounds.Y + 1,
                                         Math.Min(tr.Width + 7, e.Bounds.Right - lay.TextLeft + 1), e.Bounds.Height - 2);
                // Flash on: a solid band with black text. Flash off: only the ring, with the usual
                // text colour.
                if (_flashOn)
                {
                    using (var mb = new SolidBrush(MapMarkColor))
                        g.FillRectangle(mb, band);
                    fore = Color.Black;
                }
                TextRenderer.DrawText(g, text, font, r, fore, flags);
                using (var ring = new Pen(MapMarkColor, 2f))    // the ring stays when the fill flashes out
                    g.DrawRectangle(ring, band.X + 1, band.Y + 1, band.Width - 2, band.Height - 2);
                TestMapMarkDrawn = (menu.Call, band, _flashOn);
                return;
            }
        }
        TextRenderer.DrawText(g, text, font, r, fore, flags);
    }

    internal IReadOnlyDictionary<string, PanelTile> TestTiles => _lt;
    internal string TestFilterHint => _filterHint.Text;

    /// <summary>
    /// These apply the same normalisation as the real inputs, then rebuild and resync.
    /// </summary>
    internal void TestSetPrefix(string p) { _prefix = (p ?? "").Trim().ToUpperInvariant(); RefreshList(force: true); SyncListTiles(); }
    internal void TestSetCallQuery(string q) { _callQuery = (q ?? "").Trim(); RefreshList(force: true); SyncListTiles(); }
    internal TextBox TestCallBox => _callBox;
    internal bool TestSearchOpen => _searchOpen || _callBox.Visible;
    internal string TestPrefix => _prefix;
    internal bool TestEscVisible => _escBar.Visible && _escBtn.Visible;
    internal Button TestEscButton => _escBtn;
    internal bool TestCwOnly => _cwOnly;
    internal bool TestRttyOnly => _rttyOnly;
    internal bool TestLotwOnly => _lotwOnly;
    internal void TestToggleSearch() => ToggleSearch();
    internal void TestShowFilter() => ShowFilterMenu();
    internal void TestShowContinent() => ShowContinentMenu();
    internal bool TestMenuOpen(string key) => _lt.TryGetValue(key, out var t) && _menus.IsOpen(t);
    internal void TestClearFilters() => ClearFilters();
    internal void TestApplyPrefix(string p) => ApplyPrefix(p);

    /// <summary>
    /// Builds the tile row and the hint row under it, and creates the five tiles with their click,
    /// right-click and wheel actions. It then builds the ESC row and syncs the tiles once.
    /// </summary>
    private Panel BuildListBar()
    {
        var bar = new Panel { Dock = DockStyle.Top };
        // Tile row on top, below it the hint line with the call search box under the CALL tile.
        var top = new Panel { Dock = DockStyle.Top, Height = StudioBar.BarHeight(this, 1), BackColor = StudioBar.Bar };
        top.Paint += (_, e) => StudioBar.Fill(e.Graphics, top.ClientRectangle);
        // The tiles and the search box are placed again on every resize.
        top.Resize += (_, _) => { StudioBar.PlaceFill(top, _listTiles); PlaceCallBox(); };
        var hint = new Panel { Dock = DockStyle.Top, Height = this.LogicalToDeviceUnits(22), BackColor = StudioBar.Bar };
        hint.Paint += (_, e) => StudioBar.Fill(e.Graphics, hint.ClientRectangle);
        hint.Resize += (_, _) => PlaceCallBox();
        _filterHint.Dock = DockStyle.Fill;
        _filterHint.ForeColor = StudioBar.Sub;
        _filterHint.Font = new Font("Segoe UI", 8.25f);
        _filterHint.Padding = new Padding(this.LogicalToDeviceUnits(8), 0, 0, 0);
        _callBox.Font = new Font("Segoe UI", 9f);
        _callBox.BackColor = CallBoxBg;
        _callBox.ForeColor = StudioBar.Text;
        // Filters as the user types; each change forces a rebuild.
        _callBox.TextChanged += (_, _) => { _callQuery = _callBox.Text.Trim(); RefreshList(force: true); SyncListTiles(); };
        _callBox.KeyDown += (_, e) =>
        {
            // Esc clears the query first, so HideSearch then hides the box as well.
            if (e.KeyCode == Keys.Escape) { _callBox.Text = ""; HideSearch(); e.Handled = true; }
        };
        hint.Controls.Add(_callBox);
        hint.Controls.Add(_filterHint);
        // Registers a tile under its key in both collections. Menu tiles and FILTER get the view
        // accent colour.
        PanelTile Add(string key, string tip, bool lamp = false, bool menu = false)
        {
            (int, int, int)? accent = menu || key == "FILTER" ? StudioBar.AccView : null;
            var tile = StudioBar.Tile(key, tip, lamp, menu, accent);
            _lt[key] = tile;
            _listTiles.Add(tile);
            if (tip.Length > 0) _dockTip.SetToolTip(tile, tip);
            return tile;
        }
        Add("CALL", "Search callsigns: the list filters as you type. The box sits under CALL.");
        Add("FILTER", "Filter: DX ONLY, CQ ONLY, CALLS ONLY, CW ONLY, RTTY ONLY, LOTW ONLY, and prefix.", lamp: true, menu: true);
        Add("CONT", "REGION: continent from cty.dat (not the IARU CW region). ALL, EU, AF, AS, NA, SA, OC. Click = only this region, Ctrl+click = add or remove.", lamp: true, menu: true);
        Add("HOLD", "How long entries remain without a new decode.");
        Add("DEL", "Clear the entire call list and call column (no confirmation).");
        _lt["CALL"].LeftClick += ToggleSearch;
        _lt["FILTER"].LeftClick += ShowFilterMenu; _lt["FILTER"].RightClick += ShowFilterMenu;
        _lt["CONT"].LeftClick += ShowContinentMenu; _lt["CONT"].RightClick += ShowContinentMenu;
        // HOLD: a left click adds a minute, a right click removes one, and the wheel steps one
        // minute per event in its direction.
        _lt["HOLD"].LeftClick += () => StepHold(+1);
        _lt["HOLD"].RightClick += () => StepHold(-1);
        _lt["HOLD"].Wheel += d => StepHold(d > 0 ? +1 : -1);
        _lt["DEL"].LeftClick += () => ClearClicked?.Invoke();
        StudioBar.ApplyFonts(this, _listTiles);
        bar.SuspendLayout();
        bar.Controls.Add(hint);
        bar.Controls.Add(top);
        // The bar's height is the two rows stacked.
        bar.Height = top.Height + hint.Height;
        bar.ResumeLayout();
        _topBar = bar;
        StudioBar.PlaceFill(top, _listTiles);
        BuildEscBar();
        SyncListTiles();
        return bar;
    }

    /// <summary>The call search box's place: under the CALL tile; the hint text moves right of it.</summary>
    private void PlaceCallBox()
    {
        // Does nothing before the CALL tile exists or before the box has a parent.
        if (!_lt.TryGetValue("CALL", out var t) || _callBox.Parent is null) return;
        _callBox.Left = t.Left;
        // At least 44 logical units wide, otherwise as wide as the tile.
        _callBox.Width = Math.Max(this.LogicalToDeviceUnits(44), t.Width);
        _callBox.Height = Math.Max(this.LogicalToDeviceUnits(18), _callBox.Parent.Height - this.LogicalToDeviceUnits(2));
        _callBox.Top = Math.Max(0, (_callBox.Parent.Height - _callBox.Height) / 2);
        _callBox.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        // When the box shows, the hint text must not draw through the text being typed.
        int hintLeft = _callBox.Visible ? _callBox.Right + this.LogicalToDeviceUnits(8) : this.LogicalToDeviceUnits(8);
        _filterHint.Padding = new Padding(hintLeft, 0, 0, 0);
    }

    /// <summary>The ESC row at the bottom: the Calls-only view's way back to the normal view.</summary>
    internal Panel TestEscBar => _escBar;
    private void BuildEscBar()
    {
        int btnH = this.LogicalToDeviceUnits(26);
        _escBar.Height = btnH;
        _escBar.BackColor = StudioBar.Bar;
        _escBar.Paint += (_, e) => StudioBar.Fill(e.Graphics, _escBar.ClientRectangle);
        _escBtn.Text = "ESC";
        _escBtn.Font = new Font("Segoe UI Semibold", 8.25f);
        _escBtn.ForeColor = StudioBar.Text;
        _escBtn.BackColor = Color.FromArgb(32, 48, 52);
        _escBtn.FlatAppearance.BorderColor = Color.FromArgb(70, 90, 94);
        _escBtn.FlatAppearance.BorderSize = 1;
        _escBtn.Size = new Size(this.LogicalToDeviceUnits(56), this.LogicalToDeviceUnits(22));
        _escBtn.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // The button only asks the owner; while locked or outside Calls only it does nothing.
        _escBtn.Click += (_, _) => { if (!ListLocked && OnlyCalls) OnlyCallsChanged?.Invoke(false); };
        _dockTip.SetToolTip(_escBtn, "ESC: back to the normal view with the main window (and the map, if it was open).");
        _escBar.Controls.Add(_escBtn);
        _escBar.Resize += (_, _) => PlaceEscBtn();
        PlaceEscBtn();
        SyncEscBar();
    }
    private void PlaceEscBtn()
    {
        int margin = this.LogicalToDeviceUnits(6);
        // Right-aligned with a 6 unit margin and centred vertically.
        _escBtn.Location = new Point(_escBar.ClientSize.Width - _escBtn.Width - margin,
            Math.Max(0, (_escBar.ClientSize.Height - _escBtn.Height) / 2));
    }
    /// <summary>The ESC row shows only while Calls only is on.</summary>
    private void SyncEscBar()
    {
        bool onscreen = OnlyCalls;
        if (_escBar.Visible != onscreen) _escBar.Visible = onscreen;
        if (_escBtn.Visible != onscreen) _escBtn.Visible = onscreen;
    }

    private void ToggleSearch()
    {
        if (ListLocked) return;
        // A closed search opens. An open search closes, except that a query with a hidden box
        // reopens it.
        _searchOpen = !_searchOpen || (_callQuery.Length > 0 && !_callBox.Visible);
        if (_searchOpen)
        {
            _callBox.Visible = true;
            PlaceCallBox();
            _callBox.BringToFront();
            _callBox.Focus();
        }
        else HideSearch();
        SyncListTiles();
    }

    private void HideSearch()
    {
        _searchOpen = false;
        // With a query still in the box, the box stays visible, so the active search stays on
        // screen after closing.
        if (_callQuery.Length == 0) _callBox.Visible = false;
        PlaceCallBox();   // the hint line reclaims its place when the box closes
        SyncListTiles();
    }

    private void StepHold(int d)
    {
        // Clamped to 1 to 240. Setting Value fires ValueChanged, which updates CallList and
        // rebuilds the list.
        var v = Math.Clamp(_numExpiry.Value + d, _numExpiry.Minimum, _numExpiry.Maximum);
        if (v != _numExpiry.Value) _numExpiry.Value = v;
        SyncListTiles();
    }

    private void ShowFilterMenu()
    {
        if (ListLocked) return;
        var t = _lt["FILTER"];
        var menu = StudioBar.DarkMenu();
        var panel = FilterPanel(menu);
        var host = new ToolStripControlHost(panel) { AutoSize = false, Size = panel.Size };
        menu.Items.Add(host);
        // Cancelling closes caused by item clicks keeps the menu open while toggles are clicked.
        // Pressing Enter in the prefix box and CLEAR FILTER close it explicitly.
        menu.Closing += (_, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; };   // the click is the action; the menu stays open
        _menus.Show(t, menu, new Point(0, t.Height));
    }

    /// <summary>The FILTER menu's content: the toggles, the prefix box and CLEAR FILTER.</summary>
    private Control FilterPanel(ContextMenuStrip menu)
    {
        // A fixed-width panel laid out top-down, with y tracking the next row.
        var p = new Panel { Width = 200, BackColor = StudioBar.Bar };
        int y = 4;
        void Toggle(string text, bool on, Action<bool> set)
        {
            var box = new CheckBox
            {
                Text = text,
                Checked = on,
                AutoSize = false,
                Width = 184,
                Height = 22,
                Left = 8,
                Top = y,
                ForeColor = StudioBar.Text,
                BackColor = StudioBar.Bar,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
            };
            // Each toggle writes its state, rebuilds and resyncs. For DX and CQ the checkbox's own
            // handler also runs and tells the owner.
            box.CheckedChanged += (_, _) => { set(box.Checked); RefreshList(force: true); SyncListTiles(); };
            p.Controls.Add(box);
            y += 22;
        }
        Toggle("DX ONLY", _chkDx.Checked, v => _chkDx.Checked = v);
        Toggle("CQ ONLY", _chkCq.Checked, v => _chkCq.Checked = v);
        Toggle("CALLS ONLY", _chkOnly.Checked, v => _chkOnly.Checked = v);
        // CW and RTTY exclude each other: turning one on clears the other's flag.
        Toggle("CW ONLY", _cwOnly, v => { _cwOnly = v; if (v) _rttyOnly = false; });
        Toggle("RTTY ONLY", _rttyOnly, v => { _rttyOnly = v; if (v) _cwOnly = false; });
        Toggle("LOTW ONLY", _lotwOnly, v => _lotwOnly = v);
        y += 4;
        var preLbl = new Label { Text = "PREFIX:", AutoSize = true, ForeColor = StudioBar.Text, Location = new Point(8, y + 3) };
        var boxPre = new TextBox
        {
            Text = _prefix,
            Width = 90,
            Left = 78,
            Top = y,
            MaxLength = 8,
            BackColor = CallBoxBg,
            ForeColor = StudioBar.Text,
            BorderStyle = BorderStyle.FixedSingle,
            CharacterCasing = CharacterCasing.Upper,
        };
        boxPre.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            // Only Enter applies the prefix, and it then closes the menu.
            ApplyPrefix(boxPre.Text);
            menu.Close();
        };
        p.Controls.Add(preLbl);
        p.Controls.Add(boxPre);
        y += 24;
        var enterLbl = new Label { Text = "ENTER = apply", AutoSize = true, ForeColor = StudioBar.Sub, Location = new Point(8, y), Font = new Font("Segoe UI", 8f) };
        p.Controls.Add(enterLbl);
        y += 20;
        var clear = new Button
        {
            Text = "CLEAR FILTER",
            FlatStyle = FlatStyle.Flat,
            Width = 184,
            Height = 24,
            Left = 8,
            Top = y,
            ForeColor = StudioBar.Text,
            BackColor = Color.FromArgb(32, 48, 52),
            Font = new Font("Segoe UI Semibold", 8.25f),
            Cursor = Cursors.Hand,
        };
        clear.FlatAppearance.BorderColor = Color.FromArgb(70, 90, 94);
        clear.Click += (_, _) => { ClearFilters(); menu.Close(); };
        p.Controls.Add(clear);
        y += 30;
        p.Height = y + 4;
        return p;
    }

    private void ApplyPrefix(string text)
    {
        // Example: " dl " becomes "DL", which keeps calls starting with DL.
        _prefix = (text ?? "").Trim().ToUpperInvariant();
        RefreshList(force: true);
        SyncListTiles();
    }

    private void ClearFilters()
    {
        // DX and CQ are cleared through their checkboxes, so the owner hears of the change. Calls
        // only and the region are left as they are.
        _chkDx.Checked = false;
        _chkCq.Checked = false;
        _cwOnly = _rttyOnly = _lotwOnly = false;
        _prefix = "";
        RefreshList(force: true);
        SyncListTiles();
    }

    private void ShowContinentMenu()
    {
        if (ListLocked) return;
        var t = _lt["CONT"];
        var menu = StudioBar.DarkMenu();
        var panel = ContinentPanel(menu);
        menu.Items.Add(new ToolStripControlHost(panel) { AutoSize = false, Size = panel.Size });
        // Same keep-open rule as FILTER; a plain continent click closes the menu in
        // ContinentClick.
        menu.Closing += (_, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; };
        // The panel is kept for inspection; _contBoxes holds the boxes that SyncContinentBoxes
        // updates.
        _contPanel = panel;
        _menus.Show(t, menu, new Point(0, t.Height));
    }

    internal Panel? TestContinentPanel => _contPanel;
    internal IReadOnlyCollection<string> TestContinents => _continents;
    internal void TestContinentClick(string id, bool ctrl) => ContinentClick(id, ctrl, null);

    private System.Windows.Forms.Panel ContinentPanel(System.Windows.Forms.ContextMenuStrip menu)
    {
        int pad = this.LogicalToDeviceUnits(8);
        int rowH = this.LogicalToDeviceUnits(22);
        var font = new Font("Segoe UI", 9f);
        var hintFont = new Font("Segoe UI", 8f);
        // Wide enough for the hint line, and at least 150 units.
        int w = Math.Max(this.LogicalToDeviceUnits(150),
            TextRenderer.MeasureText("Click = only this · Ctrl+click = add/remove", hintFont).Width + 2 * pad);
        var p = new Panel { Width = w, BackColor = StudioBar.Bar };
        // The fonts are disposed along with the panel.
        p.Disposed += (_, _) => { font.Dispose(); hintFont.Dispose(); };
        // Only the newest panel's boxes are kept for syncing.
        _contBoxes.Clear();
        int y = this.LogicalToDeviceUnits(4);
        foreach (string id in new[] { "ALL" }.Concat(ContinentFilter.Continents))
        {
            var box = new CheckBox
            {
                Text = id,
                AutoCheck = false,                // the click decides, so Ctrl stays in hand
                AutoSize = false,
                Width = w - 2 * pad,
                Height = rowH,
                Left = pad,
                Top = y,
                Tag = id,
                ForeColor = StudioBar.Text,
                BackColor = StudioBar.Bar,
                FlatStyle = FlatStyle.Flat,
                Font = font,
                Cursor = Cursors.Hand,
            };
            string captured = id;
            // Ctrl is read from ModifierKeys at the moment of the click.
            box.Click += (_, _) => ContinentClick(captured, (ModifierKeys & Keys.Control) != 0, menu);
            _contBoxes.Add(box);
            p.Controls.Add(box);
            y += rowH;
            if (id == "ALL") y += this.LogicalToDeviceUnits(2);   // a small gap after ALL
        }
        var hint = new Label
        {
            Text = "Click = only this · Ctrl+click = add/remove",
            AutoSize = true,
            ForeColor = StudioBar.Sub,
            Font = hintFont,
            Location = new Point(pad, y + this.LogicalToDeviceUnits(2)),
        };
        p.Controls.Add(hint);
        y += this.LogicalToDeviceUnits(22);            // room for the hint line
        p.Height = y;
        SyncContinentBoxes();
        return p;
    }

    private void ContinentClick(string id, bool ctrl, System.Windows.Forms.ContextMenuStrip? menu)
    {
        // ContinentFilter.Apply changes the set; the boxes, rows and tiles are then brought in
        // line with it.
        ContinentFilter.Apply(_continents, id, ctrl);
        SyncContinentBoxes();
        RefreshList(force: true);
        SyncListTiles();
        if (!ctrl) menu?.Close();   // plain click: the choice was the point, done
    }

    private void SyncContinentBoxes()
    {
        // ALL is checked when IsAll reports the set as complete. Single continents show as checked
        // only outside that case.
        bool all = ContinentFilter.IsAll(_continents);
        foreach (var box in _contBoxes)
        {
            string id = (string)box.Tag!;
            bool on = id == "ALL" ? all : !all && _continents.Contains(id);
            if (box.Checked != on) box.Checked = on;
        }
    }

    // The region filter is on only when some but not all continents are chosen.
    private bool ContinentOn { get { int n = _continents.Count; return n > 0 && n < 6; } }

    /// <summary>
    /// Any FILTER menu setting lights the FILTER tile; Calls only counts even though it filters no
    /// rows.
    /// </summary>
    private bool FilterOn => _chkDx.Checked || _chkCq.Checked || _chkOnly.Checked
                           || _cwOnly || _rttyOnly || _lotwOnly || _prefix.Length > 0;

    /// <summary>The tile filters: call search, prefix, mode, LoTW and region.</summary>
    private bool PassesTileFilters(CallEntry e)
    {
        // A substring match anywhere in the call: "K1" passes both K1ABC and DK1XY.
        if (_callQuery.Length > 0 && e.Call.IndexOf(_callQuery, StringComparison.OrdinalIgnoreCase) < 0) return false;
        if (_prefix.Length > 0 && !e.Call.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (_cwOnly && e.IsRtty) return false;
        if (_rttyOnly && !e.IsRtty) return false;
        // Without an IsLotw callback, LOTW ONLY drops every entry.
        if (_lotwOnly && IsLotw?.Invoke(e.Call) != true) return false;
        if (ContinentOn)
        {
            // With a region filter on, a call whose continent is unknown is dropped.
            string? c = CallContinent.Of(e.Call);
            if (c is null || !_continents.Contains(c)) return false;
        }
        return true;
    }

    private void SyncListTiles()
    {
        if (_lt.Count == 0) return;   // BuildListBar adds the tiles before the first sync
        bool on = !ListLocked;
        bool subOn = !_n1mmRestore;   // HOLD and CLEAR stay usable while N1MM+ holds the list
        // The arguments are caption, sub-line, on state, lamp and availability. Only HOLD shows a
        // sub-line, the hold in minutes such as "10 MIN".
        Set("CALL", "CALL", "", _searchOpen || _callQuery.Length > 0, false, on);
        Set("FILTER", "FILTER", "", FilterOn, true, on);
        Set("CONT", "REGION", "", ContinentOn, true, on);
        Set("HOLD", "HOLD", ((int)_numExpiry.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MIN", false, false, subOn);
        Set("DEL", "CLEAR", "", false, false, subOn);
        // The hint line shows the lock notices instead of the filter summary.
        _filterHint.Text = _n1mmRestore ? RestoreNoticeText : _n1mmList ? N1mmNoticeText : FilterLine();
        SyncEscBar();
        PlaceCallBox();
    }
    private void Set(string key, string cap, string sub, bool on, bool lamp = false, bool avail = true)
    {
        var t = _lt[key];
        t.ShowLamp = lamp;
        t.Set(cap, sub, on, false, avail);
    }

    private string FilterLine()
    {
        var parts = new List<string>();
        if (_callQuery.Length > 0) parts.Add("CALL " + _callQuery.ToUpperInvariant());
        if (_chkDx.Checked) parts.Add("DX");
        if (_chkCq.Checked) parts.Add("CQ");
        if (_chkOnly.Checked) parts.Add("CALLS ONLY");
        if (_cwOnly) parts.Add("CW");
        if (_rttyOnly) parts.Add("RTTY");
        if (_lotwOnly) parts.Add("LOTW");
        if (_prefix.Length > 0) parts.Add("PREFIX " + _prefix);
        // Continents are listed in AllContinents order, not in the order they were chosen.
        if (ContinentOn) parts.Add(string.Join(", ", AllContinents.Where(_continents.Contains)));
        // Example: DX on, prefix DL and region {EU, AS} give "FILTER: DX · PREFIX DL · EU, AS".
        // With nothing active the line is empty.
        return parts.Count > 0 ? "FILTER: " + string.Join(" · ", parts) : "";
    }
}
