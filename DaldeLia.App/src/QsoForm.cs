/*
 * Binds one QsoDraft to a tool window of entry fields for the running contact and raises events
 * for everything the form does not do itself. ShowDraft copies the draft into the controls, source
 * labels, DXCC box, extra DOK/State field, buttons and title while _filling is set, so the change
 * handlers ignore these writes. Typed values go back through Commit, CommitDxcc, ConfirmCall,
 * BoxChanged and TitleBoxChanged into SetByHand, SetDxccByHand or the CallConfirmed event, and are
 * re-shown with ShowDraft. Save and Ctrl+S run CommitAll before raising SaveClicked, so text still
 * being typed reaches the draft first. GlobeButton and the nested LotwSquare are small owner-drawn
 * controls placed next to the call box.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Spots;
using DaldeLia.Prop;
using static DaldeLia.Core.Logbook.QsoText;

namespace DaldeLia.App;

// QSO form: the fields of the ADIF entry for the running QSO. Each field has a gray line
// underneath that shows where the value comes from. While no QSO is running the fields are
// read-only and Save is disabled.
internal sealed class QsoForm : Form
{
    // Field rows in panel order, with label and width.
    private static readonly (QsoField Field, string Label, int Width)[] Rows =
    {
        (QsoField.Call, "Callsign", 170), (QsoField.Dxcc, "DXCC", 170),
        (QsoField.StartUtc, "Start UTC", 150), (QsoField.EndUtc, "End UTC", 150),
        (QsoField.Freq, "Frequency kHz", 90), (QsoField.Band, "Band", 90),
        (QsoField.Mode, "Mode", 90), (QsoField.RstSent, "RST sent", 90), (QsoField.RstRcvd, "RST received", 90),
        (QsoField.Name, "Name", 170), (QsoField.Qth, "QTH", 170), (QsoField.Dok, "DOK", 70),
        (QsoField.Locator, "Locator", 80), (QsoField.Comment, "Note", 240),
    };
    internal const int WideW = 170, ShortW = 90;
    internal const int DxccW = 170;                // DXCC list width
    /// <summary>
    /// Passed to ShowDraft at the end of the constructor, so the state line starts with this text.
    /// </summary>
    public const string IdleText = "Double-click a callsign (call list or call column) to start a QSO; double-click an empty place in the list: enter a callsign by hand.";
    /// <summary>
    /// The draft shown and edited here; _d.Active gates every write back from the controls, and
    /// while it is false the handlers return early.
    /// </summary>
    private readonly QsoDraft _d;
    // DXCC field: by hand, the DXCC is committed on Enter, on picking from the list and on
    // leaving the box; unfocused it shows a shortened name.
    private readonly ComboBox _dxcc;
    /// <summary>
    /// DropDownList style, so only QsoDraft.Modes entries can be chosen; ShowDraft selects the
    /// normalized draft mode, or "CW" when NormMode returns null.
    /// </summary>
    private readonly ComboBox _mode;
    // The ADIF fields; the gray line underneath shows where the value comes from.
    private readonly Dictionary<QsoField, TextBox> _box = new();
    /// <summary>
    /// Source labels keyed like _box; the DXCC and extra field keep theirs in _dxccSrc and
    /// _extraSrc.
    /// </summary>
    private readonly Dictionary<QsoField, Label> _src = new();
    private readonly Label _qrzLabel;
    private readonly Label _dxccSrc;
    // DOK for German stations, otherwise the US state (ADIF STATE).
    private readonly TextBox _extra;
    private readonly Label _extraLabel;
    private readonly Label _extraSrc;
    private readonly Button _btnSave, _btnDrop, _btnDock;
    internal const string EndPlaceholder = "Right-click sets the time";
    private readonly Label _state;
    // State line: the full text is kept, the visible one has the log file paths shortened;
    // the tooltip shows the full text when it differs.
    private string _stateFull = "";
    private readonly ToolTip _tip;
    /// <summary>
    /// True while the form writes into its own controls; every change and commit handler returns
    /// early while it is set, so a fill is never taken as a hand edit.
    /// </summary>
    private bool _filling;
    private bool _docked;
    /// <summary>
    /// Nullable, but assigned at the start of the constructor and never cleared here.
    /// </summary>
    private TableLayoutPanel? _grid;
    // Globe: opens the QRZ.com page for the entered call in the browser.
    private readonly GlobeButton _globe;
    /// <summary>
    /// Shared by the QRZ.com link text and the GlobeButton fill.
    /// </summary>
    internal static readonly Color GlobeBlue = Color.FromArgb(30, 115, 225);
    // Upload services with a tick to upload the QSO when saving (in the background).
    private readonly Dictionary<QslService, CheckBox> _up = new();
    private readonly Label _upHint;
    // Opens the logbook.
    private readonly Button _btnLog;
    /// <summary>
    /// Set by SetUploadServices so its programmatic ticks do not raise UploadChecksChanged.
    /// </summary>
    private bool _settingUp;
    /// <summary>
    /// Last kind applied to the extra caption; ShowDraft rewrites the caption only when the draft's
    /// kind differs from it or when forced.
    /// </summary>
    private QsoExtraKind _extraKind;
    /// <summary>
    /// Maximum width of the upload hint, so longer hints wrap instead of widening the panel.
    /// </summary>
    private const int UpW = 230;
    public event Action? SaveClicked;
    public event Action? DiscardClicked;
    public event Action? DockClicked;
    public event Action? LogbookClicked;
    // LoTW check for a call (3+ characters); injected so this panel does not load the ARRL list itself.
    public Func<string, bool>? IsLotw { get; set; }
    // Status line text changed.
    public event Action<string>? StateChanged;
    /// <summary>
    /// Raised by ConfirmCall with the trimmed, upper-cased call; the form never writes _d.Call
    /// itself.
    /// </summary>
    public event Action<string>? CallConfirmed;
    /// <summary>
    /// Carries readable messages for unreadable frequency, time or DXCC input and for a browser
    /// that failed to start.
    /// </summary>
    public event Action<string>? Problem;
    /// <summary>
    /// Raised on a left double-click in the frequency box, only while a QSO is active.
    /// </summary>
    public event Action? FreqRefreshRequested;
    // Double-click on a field: earlier QSOs with this call.
    public event Action<string>? HistoryRequested;

    // The operator's upload checkmarks changed (manually): the app remembers them.
    public event Action<List<string>>? UploadChecksChanged;

    /// <summary>
    /// Marker drawn beside the call box: a gold square when On, otherwise just the parent's
    /// background, so it takes space but shows nothing.
    /// </summary>
    private sealed class LotwSquare : Control
    {
        private bool _on;
        public bool On
        {
            get => _on;
            // Repaints only on a real change, so ApplyCallColors can set it on every keystroke
            // without extra redraws.
            set { if (_on == value) return; _on = value; Invalidate(); }
        }
        public LotwSquare()
        {
            // Double-buffered user painting avoids flicker; TabStop false keeps it out of the tab
            // order.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Background matches the parent so the control is invisible when off.
            using (var bg = new SolidBrush(Parent?.BackColor ?? SystemColors.Control))
                e.Graphics.FillRectangle(bg, ClientRectangle);
            if (!_on) return;
            // Gold square, centered in the control.
            int side = Math.Min(Width, Height) - 2;
            int x = (Width - side) / 2, y = (Height - side) / 2;
            using var gold = new SolidBrush(CallListForm.LotwBg);
            e.Graphics.FillRectangle(gold, x, y, side, side);
            using var pen = new Pen(Color.FromArgb(150, 120, 0));
            // DrawRectangle covers width+1 pixels, so side-1 keeps the outline on the filled
            // square.
            e.Graphics.DrawRectangle(pen, x, y, side - 1, side - 1);
        }
    }

    private readonly LotwSquare _lotwSquare;

    // Builds the field grid from Rows (caption, field, source line underneath), the upload ticks,
    // the button bar and the state line, and joins every control to its handler.
    public QsoForm(QsoDraft draft)
    {
        _d = draft;
        Text = "RENRERA-Skimmer – QSO";
        Icon = AppIcon.Get();
        Font = new Font("Segoe UI", 9F);
        // A sizable tool window; KeyPreview below lets FormKeyDown see Ctrl+S whichever child has
        // focus.
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        _tip = new ToolTip { ShowAlways = true };

        // Three columns; each row entry becomes one column panel of caption, control and source
        // line, placed by its running cell index.
        _grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(6, 6, 6, 0) };
        int cell = 0;
        foreach (var (f, label, width) in Rows)
        {
            var col = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                Margin = new Padding(0, 0, 10, 4)
            };
            var caption = new Label { Text = label, AutoSize = true, Margin = new Padding(3, 0, 3, 0) };
            Control field;
            // The call row puts the text box, LoTW square, globe and QRZ.com link in one line.
            if (f == QsoField.Call)
            {
                var tb = new TextBox { Width = width, CharacterCasing = CharacterCasing.Upper, Name = "call" };
                // Right-click opens QRZ.com here, so the standard edit menu is suppressed.
                NoMenu(tb);
                tb.Leave += CallLeave;
                tb.KeyDown += CallKeyDown;
                tb.MouseUp += CallMouseUp;
                // Both TextChanged handlers run on every keystroke: one updates the LoTW marker,
                // the other the globe's enabled state and tooltip.
                tb.TextChanged += CallTextChanged;
                tb.TextChanged += CallGlobeUpdate;
                // Double-click history is wired only on the call box, even though BoxHistory takes
                // any text box.
                tb.MouseDoubleClick += (_, e) => BoxHistory(tb, e);
                _box[f] = tb;
                _src[f] = SrcLabel();
                _lotwSquare = new LotwSquare { Size = new Size(14, 14), Margin = new Padding(2, 5, 2, 0) };
                _globe = new GlobeButton { Size = new Size(20, 20), Margin = new Padding(2, 2, 2, 0), Enabled = false };
                _globe.Click += GlobeClick;
                _qrzLabel = new Label
                {
                    Text = "QRZ.com", AutoSize = true, ForeColor = GlobeBlue, Cursor = Cursors.Hand,
                    Font = new Font(Font, FontStyle.Underline), Margin = new Padding(2, 5, 3, 0)
                };
                _qrzLabel.Click += QrzLabelClick;
                var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                line.Controls.AddRange(new Control[] { tb, _lotwSquare, _globe, _qrzLabel });
                field = line;
                col.Controls.AddRange(new Control[] { caption, field, _src[f] });
            }
            else if (f == QsoField.Dxcc)
            {
                // DropDown style allows typing a name or number as well as picking; text is
                // committed by CommitDxcc on Enter, pick or leave.
                _dxcc = new ComboBox { Width = DxccW, DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
                _dxcc.Enter += DxccEnter;
                _dxcc.SelectionChangeCommitted += DxccPicked;
                _dxcc.Leave += DxccLeave;
                _dxcc.KeyDown += DxccKeyDown;
                _dxcc.DropDown += DxccDropDown;
                _dxcc.DropDownClosed += DxccDropDownClosed;
                _dxccSrc = SrcLabel();
                col.Controls.AddRange(new Control[] { caption, _dxcc, _dxccSrc });
            }
            else if (f == QsoField.Mode)
            {
                _mode = new ComboBox { Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
                _mode.Items.AddRange(QsoDraft.Modes);
                _mode.SelectedIndexChanged += ModeChanged;
                _src[f] = SrcLabel();
                col.Controls.AddRange(new Control[] { caption, _mode, _src[f] });
            }
            else if (f == QsoField.Dok)
            {
                // DOK or US state: the caption follows the call (ShowDraft).
                _extraLabel = caption;
                // Not entered in _box; ExtraTextChanged routes its text to Dok or State by
                // _extraKind.
                _extra = new TextBox { Width = width, CharacterCasing = CharacterCasing.Upper };
                _extra.TextChanged += ExtraTextChanged;
                _extraSrc = SrcLabel();
                col.Controls.AddRange(new Control[] { _extraLabel, _extra, _extraSrc });
            }
            else
            {
                var tb = new TextBox { Width = width };
                // Time boxes commit only on leave, because Commit marks unreadable text red and a
                // half-typed time would be flagged at once.
                if (f is QsoField.StartUtc or QsoField.EndUtc)
                {
                    NoMenu(tb);
                    tb.MouseUp += (_, e) => TimeMouseUp(f, e);
                    tb.Leave += (_, _) => BoxLeave(f);
                    if (f == QsoField.EndUtc) tb.PlaceholderText = EndPlaceholder;
                }
                else if (f == QsoField.Freq)
                {
                    // Frequency is also committed on leave, with the same red marking on failure.
                    tb.Leave += (_, _) => BoxLeave(f);
                    tb.MouseDoubleClick += FreqDoubleClick;
                    _tip.SetToolTip(tb, "Double-click: take the frequency from the transceiver again");
                }
                else if (f is QsoField.Name or QsoField.Qth)
                    tb.TextChanged += (_, _) => TitleBoxChanged(tb, f);
                else
                    tb.TextChanged += (_, _) => BoxChanged(tb, f);
                _box[f] = tb;
                _src[f] = SrcLabel();
                col.Controls.AddRange(new Control[] { caption, tb, _src[f] });
            }
            // Column is cell % 3 and row cell / 3: Freq at index 4 lands in column 1, row 1; the
            // 14 rows fill five grid rows, the last with two cells.
            _grid.Controls.Add(col, cell % _grid.ColumnCount, cell / _grid.ColumnCount);
            cell++;
        }

        // Upload ticks, one per service.
        var up = new FlowLayoutPanel
        {
            Name = "uploading", Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Padding = new Padding(6, 2, 6, 0)
        };
        up.Controls.Add(new Label { Text = "Upload when saving:", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
        // One tick per service; SetUploadServices later sets enabled state and ticks.
        foreach (QslService s in QslNames.All)
        {
            var box = new CheckBox { Text = QslNames.Name(s), AutoSize = true };
            box.CheckedChanged += UploadCheckChanged;
            _up[s] = box;
            up.Controls.Add(box);
        }
        _upHint = new Label { AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90), MaximumSize = new Size(UpW, 0), Margin = new Padding(3, 6, 3, 0) };
        up.Controls.Add(_upHint);

        // Buttons.
        _btnSave = new Button { Text = "Save", AutoSize = true };
        _btnDrop = new Button { Text = "Discard", AutoSize = true };
        _btnDock = new Button { Text = "Dock", AutoSize = true };
        _btnLog = new Button { Text = "Logbook …", AutoSize = true, Name = "logbook" };
        _btnSave.Click += SaveClick;
        _btnDrop.Click += DiscardClick;
        _btnDock.Click += DockClick;
        _btnLog.Click += LogbookClick;
        _tip.SetToolTip(_btnSave, "Save the QSO to the logbook (Ctrl+S)");
        _tip.SetToolTip(_btnDrop, "Discard the QSO");
        _tip.SetToolTip(_btnLog, "Open the logbook");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(6, 4, 6, 2) };
        bar.Controls.AddRange(new Control[] { _btnSave, _btnDrop, _btnDock, _btnLog });

        _state = new Label
        {
            Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(9, 4, 6, 4),
            ForeColor = Color.FromArgb(60, 60, 60)
        };

        // Docked controls are laid out from the last added to the first, so the grid takes the
        // top, then the upload row, then the button bar, and the state label fills the rest.
        Controls.Add(_state);
        Controls.Add(bar);
        Controls.Add(up);
        Controls.Add(_grid);
        KeyDown += FormKeyDown;
        Resize += (_, _) => FitState();
        FormClosed += (_, _) => _tip.Dispose();

        // Sets the Dock button text and tooltip; nothing else depends on this first call.
        Docked = false;
        FillDxccList();
        // Fills all controls from the draft before measuring, so preferred sizes include the real
        // captions.
        ShowDraft(IdleText);
        var gridSize = _grid.GetPreferredSize(Size.Empty);
        // Window width is the wider of the field grid and the button bar.
        int w = Math.Max(gridSize.Width, BarWidth(bar));
        ClientSize = new Size(w, gridSize.Height + up.GetPreferredSize(new Size(w, 0)).Height
            + bar.GetPreferredSize(Size.Empty).Height + _state.Height);
        // Width - w is the window frame, so the minimum client width is the bar width; the minimum
        // height replaces the state line with the 34-pixel floor that FitState keeps.
        MinimumSize = new Size(Width - w + BarWidth(bar), Height - _state.Height + this.LogicalToDeviceUnits(34));
    }

    /// <summary>
    /// The Test members read control state or drive the same handlers the UI uses.
    /// </summary>
    internal (Color Back, Color Fore) TestCallColors =>
        (_box[QsoField.Call].BackColor, _box[QsoField.Call].ForeColor);

    internal bool TestLotwSquare => _lotwSquare.On;
    internal Rectangle TestLotwSquareBounds => _lotwSquare.Bounds;
    internal Control? TestLotwSquareParent => _lotwSquare.Parent;

    internal void TestTypeCall(string text, bool enter = false)
    {
        _box[QsoField.Call].Text = text;
        // Confirms like leaving the box (enter false) or pressing Enter (enter true).
        ConfirmCall(enter);
    }

    // Call box keeps the default colors; the LoTW square and the tooltip show the LoTW check.
    public void ApplyCallColors()
    {
        var c = _box[QsoField.Call];
        // LoTW is checked only when a checker is set and the trimmed call has at least three
        // characters.
        bool lotw = IsLotw != null && c.Text.Trim().Length >= 3 && IsLotw(c.Text.Trim());
        // Colors are assigned only when they differ, avoiding repaints on each keystroke.
        if (c.BackColor != SystemColors.Window) c.BackColor = SystemColors.Window;
        if (c.ForeColor != SystemColors.WindowText) c.ForeColor = SystemColors.WindowText;
        _lotwSquare.On = lotw;
        _tip.SetToolTip(_lotwSquare, lotw ? "LoTW: the station has an LoTW account (ARRL list)" : "");
        _tip.SetToolTip(c, "Right-click: open the page on QRZ.com – double-click: earlier QSOs with this station"
            + (lotw ? "\nLoTW: the station has an LoTW account (ARRL list)" : ""));
    }

    private static Label SrcLabel() => new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(90, 90, 90),
        Padding = new Padding(0, 5, 0, 0),
        Margin = new Padding(6, 0, 3, 0)
    };

    /// <summary>
    /// Sums each button's preferred width and margins plus the bar padding and 4 pixels of slack.
    /// </summary>
    private static int BarWidth(FlowLayoutPanel bar) =>
        bar.Controls.Cast<Control>().Sum(c => c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal)
        + bar.Padding.Horizontal + 4;

    private void UpdateGlobeTip()
    {
        // TryGetValue gives an empty call when the call box is not yet in _box.
        string call = _box.TryGetValue(QsoField.Call, out var b) ? b.Text.Trim().ToUpperInvariant() : "";
        // Same tooltip on the globe and the QRZ.com link
        string tip = call.Length > 0 ? call + " open on QRZ.com" : "Enter a callsign – then a click opens the QRZ.com page";
        _tip.SetToolTip(_globe, tip);
        _tip.SetToolTip(_qrzLabel, tip);
        // The tooltip text is kept so it can be read back without the ToolTip component.
        GlobeTip = tip;
    }

    // Tooltip text of the globe and the QRZ.com link.
    internal string GlobeTip { get; private set; } = "";

    // Country name shortened so it fits the box: the name is cut with "…", the number part
    // " (…)" is kept.
    internal string DxccShort(string full)
    {
        // Usable width is the box minus the drop button area (scroll bar width plus 6 pixels).
        int w = _dxcc.Width - SystemInformation.VerticalScrollBarWidth - 6;
        if (full.Length == 0 || TextRenderer.MeasureText(full, _dxcc.Font).Width <= w) return full;
        // bi > 0 ignores a " (" at position 0, so such text is shortened as a whole.
        int bi = full.LastIndexOf(" (", StringComparison.Ordinal);
        string code = bi > 0 ? full[..bi] : full;
        string suf = bi > 0 ? full[bi..] : ""; // number part is kept
        // Drops one character at a time from the name: "Name Part (230)" becomes "Name Pa… (230)"
        // if that fits; below two characters it gives up and returns the full text.
        for (int n = code.Length - 1; n > 1; n--)
        {
            string cand = code[..n].TrimEnd() + "…" + suf;
            if (TextRenderer.MeasureText(cand, _dxcc.Font).Width <= w) return cand;
        }

        return full;
    }

    // Box unfocused: show the shortened variant, the full text stays in the tooltip.
    private void ShowDxccShort()
    {
        // A focused box keeps the full text for editing; the previous _filling value is restored
        // so an enclosing fill stays guarded.
        if (IsDisposed || _dxcc.Focused) return;
        string full = _d.DxccText, shown = DxccShort(full);
        bool was = _filling;
        _filling = true;
        try { if (_dxcc.Text != shown) _dxcc.Text = shown; }
        finally { _filling = was; }
    }

    /// <summary>
    /// Only updates the flag and the Dock button; the window position is not changed here.
    /// </summary>
    public bool Docked
    {
        get => _docked;
        set
        {
            _docked = value;
            _btnDock.Text = value ? "Undock" : "Dock";
            _tip.SetToolTip(_btnDock, value ? "Undock (free window)" : "Dock at the bottom right of the main window");
        }
    }

    // Test: set a field's text.
    internal string TestType(QsoField f, string text)
    {
        var c = _box[f];
        c.Text = text;
        return c.Text;
    }

    internal int TestFieldWidth(QsoField f) => (f == QsoField.Mode ? (Control)_mode : _box[f]).Width;

    // X position relative to the form.
    internal int TestFieldLeft(QsoField f)
    {
        var c = FieldControl(f);
        // Converts through screen coordinates because the control sits in nested panels.
        return PointToClient(c.Parent.PointToScreen(c.Location)).X;
    }

    /// <summary>
    /// Dok and State share one text box, so both map to _extra.
    /// </summary>
    private Control FieldControl(QsoField f) => f switch
    {
        QsoField.Mode => _mode,
        QsoField.Dxcc => _dxcc,
        QsoField.Dok or QsoField.State => _extra,
        _ => _box[f]
    };

    // The value fits into the field.
    internal bool TestTextFits(QsoField f, string text)
    {
        var c = FieldControl(f);
        // Requires 4 pixels of slack inside the client width.
        return TextRenderer.MeasureText(text, c.Font).Width + 4 <= c.ClientSize.Width;
    }

    internal int TestDxccDropWidth => _dxcc.DropDownWidth;
    internal bool TestDxccRed => _dxcc.BackColor != SystemColors.Window;

    internal void TestSetCall(string c) => _box[QsoField.Call].Text = c;

    // Does the full text of an entry fit into the drop-down list?
    internal bool TestDropShows(string item) =>
        TextRenderer.MeasureText(item, _dxcc.Font).Width + SystemInformation.VerticalScrollBarWidth + 4
        <= _dxcc.DropDownWidth;

    internal string TestDxccShown => _dxcc.Text;

    // Hover text of the (possibly shortened) DXCC field, as set in ShowDraft.
    internal string TestDxccTip =>
        _tip.GetToolTip(_dxcc) ?? "";

    internal Rectangle TestBounds(Control c) => RectangleToClient(c.Parent.RectangleToScreen(c.Bounds));
    internal Rectangle TestCallBounds => TestBounds(_box[QsoField.Call]);
    internal Rectangle TestDxccBounds => TestBounds(_dxcc);
    internal Rectangle TestQrzLabelBounds => TestBounds(_qrzLabel);
    internal string TestQrzLabelText => _qrzLabel.Text;
    internal Rectangle TestGlobeBounds => RectangleToClient(_globe.Parent.RectangleToScreen(_globe.Bounds));
    internal bool TestGlobeEnabled => _globe.Enabled;
    internal void TestClickGlobe() => InvokeOnClick(_globe, EventArgs.Empty);
    internal bool TestStateShown => _state.Parent != null && _state.Visible;
    internal string TestEndPlaceholder => _box[QsoField.EndUtc].PlaceholderText;
    internal TextBox TestEndBox => _box[QsoField.EndUtc];
    internal int TestColumnCount => _grid?.ColumnCount ?? 0;

    // A call is typed in the box but not yet confirmed.
    public bool HasPendingCall =>
        _box[QsoField.Call].Text.Trim() is { Length: > 0 } c
        && !string.Equals(c, _d.Call, StringComparison.OrdinalIgnoreCase);

    // Put the entry cursor into the call box (select all).
    public void FocusCall()
    {
        var c = _box[QsoField.Call];
        c.Focus();
        c.SelectAll();
    }

    internal bool TestHasLogbookOrUpload =>
        Controls.Find("uploading", true).Length > 0 || Controls.Find("logbook", true).Length > 0
        || AllControls(this).Any(c => c is CheckBox || (c is Button b && b.Text.Contains("Logbook")));

    /// <summary>
    /// Depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control p)
    {
        foreach (Control c in p.Controls)
        {
            yield return c;
            foreach (var d in AllControls(c)) yield return d;
        }
    }

    private void SetState(string text)
    {
        // Listeners get the full text before the visible line is shortened.
        StateChanged?.Invoke(text);
        _stateFull = text;
        string shown = ShortenPaths(text);
        if (_state.Text != shown) _state.Text = shown;
        // The tooltip holds the full text only when shortening changed it; otherwise it repeats
        // the shown text, and it is empty for empty state.
        _tip.SetToolTip(_state, shown != text ? text : (shown.Length > 0 ? shown : ""));
        FitState();
    }

    /// <summary>
    /// Fully qualified because this method's own name hides the statically imported
    /// QsoText.ShortenPaths.
    /// </summary>
    internal static string ShortenPaths(string t) => DaldeLia.Core.Logbook.QsoText.ShortenPaths(t);

    // State line height follows the wrapped text (at most six lines).
    private void FitState()
    {
        if (IsDisposed) return;
        // Measuring width never goes below 50 pixels, even in a very narrow window.
        int w = Math.Max(50, ClientSize.Width - _state.Padding.Horizontal - 2);
        var sz = TextRenderer.MeasureText(
            _state.Text.Length > 0 ? _state.Text : " ", _state.Font,
            new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        int line = _state.Font.Height;
        // Capped at six lines: with a 15-pixel font and text wrapping to 8 lines, 120 becomes 90,
        // plus 8 vertical padding and 4 gives 102.
        int target = Math.Min(sz.Height, line * 6) + _state.Padding.Vertical + 4;
        // At least 34 px at 96 DPI
        target = Math.Max(target, this.LogicalToDeviceUnits(34));
        if (_state.Height != target) _state.Height = target;
    }

    // Test: visible line/full text/tooltip/height/whether the text fits.
    internal (string Shown, string Full, string Tip, int Height, bool Fits) TestState
    {
        get
        {
            int w = Math.Max(50, _state.ClientSize.Width - _state.Padding.Horizontal);
            var sz = TextRenderer.MeasureText(_state.Text, _state.Font,
                new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            return (_state.Text, _stateFull, _tip.GetToolTip(_state) ?? "", _state.Height,
                    sz.Height <= _state.ClientSize.Height - _state.Padding.Vertical);
        }
    }

    internal void TestSetState(string text) => SetState(text);

    /// <summary>
    /// The cancelled strip also blocks the system edit menu, so right-click reaches the field's own
    /// MouseUp action.
    /// </summary>
    private static void NoMenu(TextBox tb)
    {
        // Field has its own right-click action; do not show the default copy/paste menu
        var m = new ContextMenuStrip();
        m.Opening += (_, e) => e.Cancel = true;
        tb.ContextMenuStrip = m;
        // The strip belongs to the box and is disposed with it.
        tb.Disposed += (_, _) => m.Dispose();
    }

    private void OpenQrz()
    {
        string call = _box[QsoField.Call].Text.Trim().ToUpperInvariant();
        // Falls back to the draft's call when the box is empty and does nothing when both are
        // empty.
        if (call.Length == 0) call = _d.Call;
        if (call.Length == 0) return;
        if (OpenQrzHook is { } h)
        {
            // The hook gets the URL built by QrzUrlNow, which resolves the call the same way.
            h(QrzUrlNow());
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the default browser.
            Process.Start(new ProcessStartInfo(CallLookupLinks.QrzUrl(call)) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Problem?.Invoke("QSO form: browser could not be started (" + e.Message + ")");
        }
    }

    // Takes a typed value into the draft; unreadable values turn the box red.
    private void Commit(QsoField f)
    {
        // Only Freq, StartUtc and EndUtc reach here, through BoxLeave and CommitAll, which is why
        // the error text picks between frequency and time.
        if (_filling || !_d.Active) return;
        var tb = _box[f];
        string current = _d[f].Text;
        // Unchanged trimmed text only clears a previous red mark.
        if (tb.Text.Trim() == current)
        {
            tb.BackColor = SystemColors.Window;
            return;
        }
        // SetByHand returns false for unreadable input; the draft then keeps its old value and the
        // box keeps the typed text.
        if (_d.SetByHand(f, tb.Text))
        {
            tb.BackColor = SystemColors.Window;
            // Not forced, so the focused boxes keep their text while the rest of the form is
            // refreshed.
            ShowDraft(null);
            return;
        }
        tb.BackColor = Color.FromArgb(255, 220, 220);
        Problem?.Invoke(f == QsoField.Freq
            ? "QSO form: frequency is not readable (kHz, e.g. 7025.3)"
            : "QSO form: time is not readable (UTC, e.g. 2026-11-10 22:53:00)");
    }

    // A changed call is reported; Enter repeats the lookup for the same call if the last one failed.
    private void ConfirmCall(bool enter = false)
    {
        if (_filling || !_d.Active) return;
        string call = _box[QsoField.Call].Text.Trim().ToUpperInvariant();
        // An empty box differing from the draft is also reported; Enter repeats an unchanged call
        // only when LastLookupOk is false, not when it is null.
        if (call != _d.Call || (enter && call.Length > 0 && _d.LastLookupOk == false))
            CallConfirmed?.Invoke(call);
    }

    public void CommitAll()
    {
        // The call is confirmed first, then frequency and both times; any failure is only marked
        // red and reported, and callers go on to raise SaveClicked.
        ConfirmCall();
        Commit(QsoField.Freq);
        Commit(QsoField.StartUtc);
        Commit(QsoField.EndUtc);
    }

    private void ShowSource(QsoField f)
    {
        var v = _d[f];
        // A hand-cleared field still shows its Hand source; other empty fields show no source.
        _src[f].Text = v.IsEmpty && v.Source != QsoSource.Hand ? "" : QsoDraft.SourceText(v.Source);
        _src[f].ForeColor = SrcColor(v.Source);
    }

    /// <summary>
    /// One color per source group: the two online lookups share one, the country list, hand entry
    /// and everything else each get another.
    /// </summary>
    private static Color SrcColor(QsoSource s) => s switch
    {
        QsoSource.Qrz or QsoSource.HamQth => Color.FromArgb(0, 110, 180),
        QsoSource.Cty => Color.FromArgb(180, 110, 0),
        QsoSource.Hand => Color.FromArgb(0, 130, 0),
        _ => Color.FromArgb(90, 90, 90)
    };

    /// <summary>
    /// Rebuilds the list and redisplays the draft, for example after the country list changed;
    /// skipped once the form is disposed.
    /// </summary>
    public void RefreshDxccList()
    {
        if (IsDisposed) return;
        FillDxccList();
        ShowDraft(null);
    }

    private void FillDxccList()
    {
        _dxcc.BeginUpdate();
        _dxcc.Items.Clear();
        foreach (var (number, name) in Cty.DxccEntities())
            _dxcc.Items.Add($"{name} ({number})");
        _dxcc.EndUpdate();
        SetDxccDropWidth();
    }

    // The drop-down list is wide enough for the longest entry.
    private void SetDxccDropWidth()
    {
        int widest = 0;
        foreach (object item in _dxcc.Items)
            widest = Math.Max(widest, TextRenderer.MeasureText(item?.ToString() ?? "", _dxcc.Font).Width);
        // At least the box width; otherwise the widest item plus scroll bar and 12 pixels.
        _dxcc.DropDownWidth = Math.Max(_dxcc.Width, widest + SystemInformation.VerticalScrollBarWidth + 12);
    }

    private void CommitDxcc()
    {
        if (_filling || !_d.Active || IsDisposed) return;
        string text = _dxcc.Text.Trim();
        // The box may still hold the shortened text, so that text counts as unchanged too.
        if (text == _d.DxccText || (text.Length > 0 && text == DxccShort(_d.DxccText)))
        {
            _dxcc.BackColor = SystemColors.Window;
            return;
        }
        // Empty text is passed on as well, leaving its meaning to SetDxccByHand.
        if (_d.SetDxccByHand(text))
        {
            _dxcc.BackColor = SystemColors.Window;
            // Forced so the focused box shows the normalized full entry at once.
            ShowDraft(null, true);
            return;
        }
        _dxcc.BackColor = Color.FromArgb(255, 220, 220);
        Problem?.Invoke("QSO form: DXCC is not in the country list (name or number, e.g. 230)");
    }

    /// <summary>
    /// When set, OpenQrz passes the URL here instead of starting a browser.
    /// </summary>
    internal Action<string>? OpenQrzHook;
    internal string QrzUrlNow()
    {
        string call = _box[QsoField.Call].Text.Trim().ToUpperInvariant();
        // Unlike OpenQrz this does not stop on an empty call; QrzUrl gets whatever remains.
        if (call.Length == 0) call = _d.Call;
        return CallLookupLinks.QrzUrl(call);
    }

    internal string TestDxccText => _dxcc.Text;
    internal string TestDxccSource => _dxccSrc.Text;

    internal void TestTypeDxcc(string t)
    {
        _dxcc.Text = t;
        CommitDxcc();
    }

    internal string TestSourceText(QsoField f) =>
        f is QsoField.Dxcc ? _dxccSrc.Text
            : f is QsoField.Dok or QsoField.State ? _extraSrc.Text : _src[f].Text;

    internal void TestClickDiscard() => _btnDrop.PerformClick();

    internal void TestClickLogbook() => _btnLog.PerformClick();

    // Test: visible controls of the field grid with their rectangles, recursively through the panels.
    internal List<(string Name, Rectangle Bounds)> TestLayoutBoxes()
    {
        var list = new List<(string Name, Rectangle Bounds)>();
        void Walk(Control p)
        {
            foreach (Control c in p.Controls)
            {
                if (!c.Visible) continue;
                if (c is FlowLayoutPanel or TableLayoutPanel) { Walk(c); continue; }
                if (c is Label { Text.Length: 0 }) continue;
                var b = RectangleToClient(c.Parent!.RectangleToScreen(c.Bounds));
                if (c is Label sl)
                    b = new Rectangle(b.Location, new Size(Math.Min(b.Width,
                        TextRenderer.MeasureText(sl.Text, sl.Font).Width + sl.Padding.Horizontal), b.Height));
                string id = c is Label l ? "Label „" + l.Text + "“"
                    : c.GetType().Name + (c.Name.Length > 0 ? " " + c.Name : "")
                        + (c is TextBox tb && _box.FirstOrDefault(kv => kv.Value == tb).Value != null
                            ? " " + _box.First(kv => kv.Value == tb).Key : "");
                list.Add((id, b));
            }
        }

        if (_grid != null) Walk(_grid);
        return list;
    }
    internal int TestGridClientWidth => _grid?.ClientSize.Width ?? 0;

    public void ShowDraft(string? state, bool force = false)
    {
        // Cleared in finally rather than restored, so a ShowDraft started from inside another fill
        // ends that guard too.
        _filling = true;
        try
        {
            foreach (var (f, _, _) in Rows)
            {
                // Dok and the DXCC combo box are handled after this loop, outside _box.
                if (f is QsoField.Dok or QsoField.Dxcc) continue;
                if (f == QsoField.Mode)
                {
                    var md = _d[f];
                    string mode = QsoDraft.NormMode(md.Text) ?? "CW";
                    if (!Equals(_mode.SelectedItem, mode)) _mode.SelectedItem = mode;
                    _mode.Enabled = _d.Active;
                    ShowSource(f);
                    continue;
                }
                // A focused call/time/frequency box keeps the operator's freshly typed value.
                var tb = _box[f];
                // Fields whose enum value is above Freq are refreshed even when focused; call,
                // time and frequency boxes keep typed text unless forced.
                if (force || !tb.Focused || (int)f > (int)QsoField.Freq)
                {
                    if (tb.Text != _d[f].Text) tb.Text = _d[f].Text;
                    // A box is un-reddened only when it is overwritten, so a focused box that
                    // failed to commit stays red.
                    tb.BackColor = SystemColors.Window;
                }
                tb.ReadOnly = !_d.Active;
                ShowSource(f);
            }

            ApplyCallColors();
            if (!_dxcc.Focused || force)
            {
                string full = _d.DxccText;
                // When forced while focused, the full text is shown so editing continues on it.
                string shown = _dxcc.Focused ? full : DxccShort(full);
                if (_dxcc.Text != shown) _dxcc.Text = shown;
                _dxcc.BackColor = SystemColors.Window;
            }

            _dxcc.Enabled = _d.Active;
            // Source is shown when a number is known, or when the entity was set by hand even
            // without one.
            _dxccSrc.Text = _d.DxccNumber != null || _d.DxccSource == QsoSource.Hand ? QsoDraft.SourceText(_d.DxccSource) : "";
            _dxccSrc.ForeColor = SrcColor(_d.DxccSource);
            _tip.SetToolTip(_dxcc, (_d.DxccText.Length > 0 ? _d.DxccText + "\n" : "")
                + "DXCC entity (ADIF DXCC and COUNTRY): from the country list (country-files.com), a QRZ entry takes precedence;\nselectable by hand (type a name or number)"
                + (_d[QsoField.Dxcc].Text is { Length: > 0 } prefix ? "\nMain prefix from the country list: " + prefix : ""));

            _globe.Enabled = _box[QsoField.Call].Text.Trim().Length > 0;
            UpdateGlobeTip();
            // Extra field: DOK for German stations, US state otherwise; hidden for all others.
            var kind = _d.ExtraKind;
            if (kind != _extraKind || force)
            {
                _extraKind = kind;
                // Any kind other than Dok or State leaves the caption empty.
                _extraLabel.Text = kind == QsoExtraKind.Dok ? "DOK"
                    : kind == QsoExtraKind.State ? "State" : "";
            }

            // The caption and box are hidden for None, but the source label is not touched in that
            // case.
            _extraLabel.Visible = _extra.Visible = kind != QsoExtraKind.None;
            if (kind != QsoExtraKind.None)
            {
                var f = kind == QsoExtraKind.Dok ? QsoField.Dok : QsoField.State;
                if (!_extra.Focused || force)
                {
                    if (_extra.Text != _d[f].Text) _extra.Text = _d[f].Text;
                }

                _extra.CharacterCasing = CharacterCasing.Upper;
                // Two letters for a US state, up to 12 characters for a DOK.
                _extra.MaxLength = kind == QsoExtraKind.State ? 2 : 12;
                _extra.ReadOnly = !_d.Active;
                _tip.SetToolTip(_extra, kind == QsoExtraKind.Dok ? "DOK (ADIF DARC_DOK) – you enter this yourself"
                    : "US state, two letters (ADIF STATE)");
                _extraSrc.Text = _d[f].IsEmpty ? "" : QsoDraft.SourceText(_d[f].Source);
                _extraSrc.ForeColor = SrcColor(_d[f].Source);
            }
            // Save only with an active QSO; Discard stays enabled even when idle.
            _btnSave.Enabled = _d.Active;
            _btnDrop.Enabled = true;
            Text = _d.Active ? "RENRERA-Skimmer – QSO " + _d.Call : "RENRERA-Skimmer – QSO";
            // Null keeps the current state line.
            if (state != null) SetState(state);
        }
        finally { _filling = false; }
    }

    // Focus enters the DXCC box: show the full text.
    private void DxccEnter(object? sender, EventArgs e)
    {
        string full = _d.DxccText;
        // Selects all only when the text was actually replaced, so a caret placed by the click
        // otherwise stays.
        if (_dxcc.Text != full)
        {
            _dxcc.Text = full;
            _dxcc.SelectAll();
        }
    }

    /// <summary>
    /// Deferred, because when SelectionChangeCommitted fires the combo box has not yet copied the
    /// picked item into Text.
    /// </summary>
    private void DxccPicked(object? sender, EventArgs e) => BeginInvoke(new Action(CommitDxcc));

    private void DxccLeave(object? sender, EventArgs e)
    {
        CommitDxcc();
        // Shortened after focus has moved, since ShowDxccShort does nothing while the box is
        // focused.
        BeginInvoke(new Action(ShowDxccShort));
    }

    private void DxccKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key stops the default beep and any accept button.
            e.Handled = e.SuppressKeyPress = true;
            CommitDxcc();
        }
    }

    // List opens: widen it and select the current entity.
    private void DxccDropDown(object? sender, EventArgs e)
    {
        SetDxccDropWidth();
        string full = _d.DxccText;
        // Exact item match; text not in the list gives -1.
        int index = full.Length > 0 ? _dxcc.Items.IndexOf(full) : -1;
        bool was = _filling;
        _filling = true;
        try
        {
            if (index >= 0)
            {
                // Setting SelectedIndex under _filling does not count as a hand pick.
                _dxcc.SelectedIndex = index;
                return;
            }
            if (_dxcc.Text != full && full.Length > 0) _dxcc.Text = full;
        }
        finally { _filling = was; }
    }

    /// <summary>
    /// Deferred so it runs after the list has closed and the box has lost focus.
    /// </summary>
    private void DxccDropDownClosed(object? sender, EventArgs e) => BeginInvoke(new Action(ShowDxccShort));

    private void ModeChanged(object? sender, EventArgs e)
    {
        if (_filling || !_d.Active || _mode.SelectedItem is not string mode) return;
        // The result is not checked, since the list offers only known modes; ShowDraft then
        // refreshes the mode source label.
        _d.SetByHand(QsoField.Mode, mode);
        ShowDraft(null);
    }

    private void GlobeClick(object? sender, EventArgs e)
    {
        // Both the globe and the QRZ.com link respect the globe's enabled state, which follows a
        // non-empty call.
        if (_globe.Enabled) OpenQrz();
    }

    private void QrzLabelClick(object? sender, EventArgs e)
    {
        if (_globe.Enabled) OpenQrz();
    }

    private void CallLeave(object? sender, EventArgs e) => ConfirmCall();

    private void CallTextChanged(object? sender, EventArgs e) => ApplyCallColors();

    private void CallKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = e.SuppressKeyPress = true;
            ConfirmCall(true);
        }
    }

    private void CallMouseUp(object? sender, MouseEventArgs e)
    {
        // Right-click opens QRZ.com; NoMenu keeps the edit menu from appearing first.
        if (e.Button == MouseButtons.Right) OpenQrz();
    }

    private void FreqDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _d.Active) FreqRefreshRequested?.Invoke();
    }

    private void UploadCheckChanged(object? sender, EventArgs e)
    {
        // Reports every ticked key, including ticks on disabled services.
        if (!_settingUp) UploadChecksChanged?.Invoke(CheckedKeys());
    }

    private void CallGlobeUpdate(object? sender, EventArgs e)
    {
        _globe.Enabled = _box[QsoField.Call].Text.Trim().Length > 0;
        UpdateGlobeTip();
    }

    private void ExtraTextChanged(object? sender, EventArgs e)
    {
        if (_filling || !_d.Active || _extraKind == QsoExtraKind.None) return;
        var f = _extraKind == QsoExtraKind.Dok ? QsoField.Dok : QsoField.State;
        // State is stored upper-cased invariantly; DOK as typed, which the box already
        // upper-cases.
        _d.SetByHand(f, _extraKind == QsoExtraKind.State ? _extra.Text.ToUpperInvariant() : _extra.Text);
    }

    private void LogbookClick(object? sender, EventArgs e) => LogbookClicked?.Invoke();

    private void SaveClick(object? sender, EventArgs e)
    {
        // Typed values are committed before SaveClicked, so the handler sees the current draft.
        CommitAll();
        SaveClicked?.Invoke();
    }

    private void DiscardClick(object? sender, EventArgs e) => DiscardClicked?.Invoke();

    private void DockClick(object? sender, EventArgs e) => DockClicked?.Invoke();

    // Ctrl+S saves.
    private void FormKeyDown(object? sender, KeyEventArgs e)
    {
        // KeyData must be exactly Ctrl+S; Ctrl+Shift+S does not match.
        if (e.KeyData == (Keys.Control | Keys.S))
        {
            e.Handled = e.SuppressKeyPress = true;
            CommitAll();
            SaveClicked?.Invoke();
        }
    }

    // Double-click on a field: earlier QSOs with the typed (or current) call.
    private void BoxHistory(TextBox tb, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        string call = tb.Text.Trim().ToUpperInvariant();
        // Falls back to the draft call, and raises nothing when both are empty.
        if (call.Length == 0) call = _d.Call;
        if (call.Length > 0) HistoryRequested?.Invoke(call);
    }

    private void BoxLeave(QsoField f) => Commit(f);

    // Right-click on a time field sets the current UTC time.
    private void TimeMouseUp(QsoField f, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || !_d.Active) return;
        // Forced so the focused time box shows the new time; nothing changes when SetNow returns
        // false.
        if (_d.SetNow(f, DateTime.UtcNow)) ShowDraft(null, true);
    }

    // Name/QTH: words get capitalized while typing, the cursor stays in place.
    private void TitleBoxChanged(TextBox tb, QsoField f)
    {
        if (_filling || !_d.Active) return;
        string titled = QsoText.TitleWords(tb.Text);
        if (titled != tb.Text)
        {
            // Caret and selection are saved because assigning Text moves the caret to the start.
            int start = tb.SelectionStart;
            int length = tb.SelectionLength;
            // Guards the nested TextChanged from this assignment, which would otherwise run
            // TitleWords again.
            _filling = true;
            try
            {
                tb.Text = titled;
                // Start is clamped in case title-casing shortened the text.
                tb.Select(Math.Min(start, titled.Length), length);
            }
            finally { _filling = false; }
        }
        // Stores the box text after any title-casing.
        _d.SetByHand(f, tb.Text);
        ShowSource(f);
    }

    private void BoxChanged(TextBox tb, QsoField f)
    {
        if (_filling || !_d.Active) return;
        _d.SetByHand(f, tb.Text);
        ShowSource(f);
    }

    // Test: access to the field values.
    internal string TestFieldText(QsoField f) => _box[f].Text;
    internal string TestMode => _mode.SelectedItem as string ?? "";
    internal string[] TestModeItems => _mode.Items.Cast<string>().ToArray();

    internal void TestPickMode(string m) => _mode.SelectedItem = m;

    internal bool TestAnySourceShown => AllControls(this).Any(c => c is Label l
        && l.Visible && l.Parent != null && l.Text.Length > 0
        && (_src.ContainsValue(l) || l == _dxccSrc || l == _extraSrc));

    internal void TestOpenDxccDrop(bool open) => _dxcc.DroppedDown = open;
    internal bool TestDxccFits => TextRenderer.MeasureText(_dxcc.Text, _dxcc.Font).Width
                                  + SystemInformation.VerticalScrollBarWidth + 6 <= _dxcc.Width;

    // Upload services with a tick to upload the QSO when saving (in the background).
    // notReady → reason why a service is grayed out (null = ready); checkedKeys = ticked services.
    public void SetUploadServices(Func<QslService, string?> notReady, IEnumerable<string> checkedKeys)
    {
        _settingUp = true;
        try
        {
            // Keys match case-insensitively; services not ready still get their remembered tick
            // but are disabled.
            var on = new HashSet<string>(checkedKeys, StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            var whys = new List<string>();
            foreach (var (s, box) in _up)
            {
                string? why = notReady(s);
                box.Enabled = why == null;
                box.Checked = on.Contains(QslNames.Key(s));
                _tip.SetToolTip(box, why == null
                    ? "Upload to " + QslNames.Name(s) + " when saving (in the background)"
                    : "Not set up: " + why);
                if (why != null)
                {
                    parts.Add(QslNames.Name(s));
                    whys.Add(why);
                }
            }

            // Empty when all services are ready, one general line when none are, otherwise the
            // names of those not ready.
            _upHint.Text = parts.Count == 0 ? ""
                : parts.Count == _up.Count ? "gray: not set up (Setup → QSL)" : "gray: " + string.Join(", ", parts) + " not set up";
            // The tooltip lists each reason on its own line.
            _tip.SetToolTip(_upHint, string.Join("\n", whys));
        }
        finally { _settingUp = false; }
    }

    /// <summary>
    /// Includes ticks on disabled services, so remembered choices survive while a service is not
    /// set up.
    /// </summary>
    private List<string> CheckedKeys() => _up.Where(kv => kv.Value.Checked).Select(kv => QslNames.Key(kv.Key)).ToList();

    public List<QslService> CheckedUploads() =>
        _up.Where(kv => kv.Value.Checked && kv.Value.Enabled).Select(kv => kv.Key).ToList();

    // Test: upload checkbox (enabled, ticked) by service.
    internal (bool Enabled, bool Checked) TestUpload(QslService s) => (_up[s].Enabled, _up[s].Checked);

    internal void TestSetUpload(QslService s, bool on) => _up[s].Checked = on;

    internal string TestUploadHint => _upHint.Text;
}

/// <summary>A round globe button: blue when it can open the web page, a grey outline otherwise.</summary>
internal sealed class GlobeButton : Control
{
    /// <summary>
    /// Same color as the form's QRZ.com link.
    /// </summary>
    internal static readonly Color GlobeBlue = QsoForm.GlobeBlue;

    public GlobeButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        TabStop = false;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Switches the cursor and repaints, since the drawing depends on Enabled.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Background matches the parent so only the globe shape is visible.
        using (var bg = new SolidBrush(Parent?.BackColor ?? SystemColors.Control))
            e.Graphics.FillRectangle(bg, ClientRectangle);
        // A 20 by 20 control gives size 18, placed at (1, 1).
        int size = Math.Min(Width, Height) - 2;
        if (size < 2) return;   // not laid out yet: GDI+ refuses the zero-size pen and arcs
        var r = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        if (Enabled)
        {
            var smo = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(QsoForm.GlobeBlue))
                e.Graphics.FillEllipse(fill, r.X, r.Y, size - 1, size - 1);
            using (var pen = new Pen(Color.White, Math.Max(1.2f, size / 14f)))
            {
                // The meridian ellipse is 0.44 of the size wide, starting at 0.28, so it is
                // centered; the pen width is at least 1.2, about 1.29 for size 18.
                e.Graphics.DrawEllipse(pen, r.X + size * 0.28f, r.Y + 0.5f, size * 0.44f, size - 2); // longitude
                e.Graphics.DrawLine(pen, r.X + 1, r.Y + size / 2f, r.X + size - 2, r.Y + size / 2f); // equator
                // Two flat arcs, one above and one below the equator, drawn as latitude lines.
                e.Graphics.DrawArc(pen, r.X + size * 0.1f, r.Y + size * 0.12f, size * 0.8f, size * 0.30f, 200, 140);
                e.Graphics.DrawArc(pen, r.X + size * 0.1f, r.Y + size * 0.58f, size * 0.8f, size * 0.30f, 20, 140);
            }
            using (var rim = new Pen(Color.FromArgb(10, 60, 150)))
                e.Graphics.DrawEllipse(rim, r.X, r.Y, size - 1, size - 1);
            // The previous smoothing mode is restored because the Graphics object belongs to the
            // paint call.
            e.Graphics.SmoothingMode = smo;
            return;
        }

        // Disabled: only outline, meridian and equator in gray, with no fill.
        var oldMode = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var p = new Pen(Color.FromArgb(175, 175, 175), 1.2f))
        {
            e.Graphics.DrawEllipse(p, r.X, r.Y, size - 1, size - 1);
            e.Graphics.DrawEllipse(p, r.X + size * 0.28f, r.Y, size * 0.44f, size - 1);
            e.Graphics.DrawLine(p, r.X, r.Y + size / 2f, r.X + size - 1, r.Y + size / 2f);
        }

        e.Graphics.SmoothingMode = oldMode;
    }
}
