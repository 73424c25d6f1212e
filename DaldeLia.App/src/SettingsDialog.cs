using System.Globalization;
using System.Reflection;
using System.Runtime.Versioning;
using System.ComponentModel;
using System.Linq;
using System.Drawing.Design;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using DaldeLia.Core.Sdr;

namespace DaldeLia.App;

/// <summary>Settings panel: PropertyGrid with categories and help text per field.</summary>
public sealed class SettingsDialog : Form
{
    /// <summary>
    /// This is the shared 'automatic' word for every text field with an automatic choice (poll,
    /// mode poll, gap, frequency-only, Hamlib conf, voice), not only the voice. The *Value parsers
    /// treat empty text, and any text starting with 'auto' in any case, as this choice.
    /// </summary>
    internal const string VoiceAuto = "automatic";   // stored empty = automatic (Zira/David, otherwise first, otherwise default)
    /// <summary>
    /// SecretApply compares against this text exactly, so a field still showing it keeps the stored
    /// protected value. Typing this exact text as a new password is therefore read as 'unchanged'.
    /// </summary>
    internal const string StoredSecret = "(saved)";   // shown instead of a stored password; keeping it unchanged

    /// <summary>
    /// Kept so FitToContent and RenderSelect can reach the grid after the constructor's local
    /// variable is gone.
    /// </summary>
    private readonly PropertyGrid _grid;

    /// <summary>
    /// v0.9.9.2: checkbox rows toggle on a left click or Space. Every TextBox inside the grid
    /// gets MouseDown/KeyDown handlers, also those added later (ControlAdded).
    /// </summary>
    internal static void HookCheckBoxes(PropertyGrid grid)
    {
        // Records every control already visited. A control reached both by the recursive walk and
        // by a later ControlAdded event then gets its handlers only once. Without this, each
        // revisit would add another handler, one click would toggle twice, and the value would
        // flip back.
        var hooked = new HashSet<Control>();
        void Hook(Control c)
        {
            // Value cells are edited in TextBoxes inside the grid, so hooking those boxes is how a
            // click or key press on a value cell reaches ToggleSelected.
            if (c is TextBox tb)
            {
                if (hooked.Add(tb))
                {
                    // Any left click calls ToggleSelected, which itself ignores rows that are not
                    // CheckProperty, so clicks in ordinary text fields change nothing.
                    tb.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) ToggleSelected(grid); };
                    // Space toggles only on checkbox rows. Suppressing the key press keeps a space
                    // character from also being typed into the box.
                    tb.KeyDown += (_, e) =>
                    { if (e.KeyCode == Keys.Space && grid.SelectedGridItem?.PropertyDescriptor is CheckProperty)
                      { ToggleSelected(grid); e.SuppressKeyPress = true; e.Handled = true; } };
                }
            }
            // Children present now are hooked immediately; the ControlAdded subscription below
            // covers controls the grid creates later.
            foreach (Control child in c.Controls) Hook(child);
            // Uses the same set as the TextBox branch. A TextBox already added there returns false
            // here and gets no ControlAdded handler of its own, while each container gets exactly
            // one.
            if (hooked.Add(c)) c.ControlAdded += (_, e) => { if (e.Control != null) Hook(e.Control); };
        }
        // Starting at the grid itself hooks its whole current control tree.
        Hook(grid);
    }

    private static void ToggleSelected(PropertyGrid grid)
    {
        // Nothing happens unless the selected row is a CheckProperty and the grid has an object
        // bound; obj is whatever object the grid edits.
        if (grid.SelectedGridItem?.PropertyDescriptor is not CheckProperty p || grid.SelectedObject is not { } obj) return;
        // Toggle returns false for read-only (locked) rows or non-bool values, and then no refresh
        // is queued.
        if (!p.Toggle(obj)) return;
        // BeginInvoke posts the refresh to run after the current mouse or key handler returns, so
        // the checkbox image is repainted with the new value.
        grid.BeginInvoke(grid.Refresh);  // v0.9.9.3: only one paint would be requested, refresh forcibly
    }

    /// <summary>KEY gap for the UI: 0 = automatic, otherwise milliseconds (100 – 2000).</summary>
    internal static string KeyGapText(int ms) => ms <= 0 ? VoiceAuto : ms.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses the KEY gap text back to milliseconds. 'old' is returned when the text is neither
    /// automatic nor a positive integer, so a typo keeps the previous setting. Examples: '50' gives
    /// 100, '750' gives 750, '3000' gives 2000, 'auto' or '' gives 0, and '-5' or 'abc' with old
    /// 300 gives 300.
    /// </summary>
    internal static int KeyGapValue(string t, int old)
    {
        // Null becomes empty, so the automatic branch below also covers a cleared field.
        t = (t ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("auto", StringComparison.OrdinalIgnoreCase)) return 0;
        // Invariant culture keeps digit parsing independent of the user's locale.
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no thousands
        // separator, so '1,000' falls back to old.
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0
            ? Math.Clamp(v, 100, 2000) : old;
    }

    /// <summary>
    /// v0.9.9.3: Password for PropertyGrid – the plaintext password may NOT be loaded into
    /// the grid (a string is immutable, the password would remain in memory until
    /// GC even after OK/close). Grid value shows <see cref="StoredSecret"/> when something is stored;
    /// left unchanged it is not overwritten on Apply.
    /// </summary>
    internal static string SecretShown(string stored) => string.IsNullOrEmpty(stored) ? "" : StoredSecret;
    /// <summary>
    /// Maps grid text back to what is stored. The placeholder returns the existing protected value
    /// untouched; any other text, including an empty field or null, is passed through Protect
    /// afresh. Example: stored X with shown '(saved)' keeps X, while shown 'abc' stores
    /// Protect('abc').
    /// </summary>
    internal static string SecretApply(string shown, string stored) =>
        shown == StoredSecret ? stored : DaldeLia.Core.Lookup.SecretText.Protect(shown ?? "");

    /// <summary>
    /// Minimum gap (rigctld only): 0 = automatic (300 ms with slow CAT path), -1 = none, >0 = ms.
    /// </summary>
    internal static string GapText(int ms) => ms == 0 ? VoiceAuto : ms < 0 ? "none" : ms.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Inverse of GapText with a three-way result: 0 automatic, -1 none, or milliseconds capped at
    /// 5000 with no lower bound. Examples: '' or 'Auto' gives 0, 'none' or '0' gives -1, '150'
    /// gives 150, '9000' gives 5000, and 'x' with old 300 gives 300.
    /// </summary>
    internal static int GapValue(string t, int old)
    {
        t = (t ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("auto", StringComparison.OrdinalIgnoreCase)) return 0;
        // This runs before the numeric parse, which accepts only positive numbers. Typing 0
        // therefore means 'none' here, while the poll, mode-poll and KEY gap parsers keep their
        // old value for 0.
        if (t.Equals("none", StringComparison.OrdinalIgnoreCase) || t.Equals("none", StringComparison.OrdinalIgnoreCase) || t == "0") return -1;
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0 ? Math.Min(v, 5000) : old;
    }

    /// <summary>
    /// Poll interval: 0 = automatic from known polling time (values before v0.5.8), otherwise
    /// fixed milliseconds (100 – 10000).
    /// </summary>
    internal static string PollText(int ms) => ms <= 0 ? VoiceAuto : ms.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Inverse of PollText: 0 means automatic, anything else is milliseconds clamped to 100 –
    /// 10000, and a non-numeric, zero or negative entry keeps 'old'. Examples: '50' gives 100,
    /// '1500' gives 1500, '20000' gives 10000, and '0' with old 1000 gives 1000.
    /// </summary>
    internal static int PollValue(string t, int old)
    {
        // IsNullOrWhiteSpace runs first, so the Trim calls after it never see null.
        if (string.IsNullOrWhiteSpace(t) || t.Trim().StartsWith("auto", StringComparison.OrdinalIgnoreCase)) return 0;
        return int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0
            ? Math.Clamp(v, 100, 10000) : old;
    }

    /// <summary>
    /// Mode poll: seconds between two mode reads, 0 = automatic (old behaviour),
    /// -1 = only after connect and tune.
    /// </summary>
    internal static string ModePollText(int sec) => sec < 0 ? "only after tuning" : sec == 0 ? VoiceAuto : sec.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Inverse of ModePollText: 0 automatic, -1 only after connect and tune, otherwise seconds
    /// capped at 3600. Examples: 'only after tuning' or 'OFF' gives -1, '10' gives 10, '7200' gives
    /// 3600, and '0' or 'x' keeps old.
    /// </summary>
    internal static int ModePollValue(string t, int old)
    {
        t = (t ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("auto", StringComparison.OrdinalIgnoreCase)) return 0;
        // Matching by prefix lets any text starting with 'only' select the tune-only mode. The -1
        // returned here is what ModePollText renders back as 'only after tuning', so the round
        // trip is stable.
        if (t.StartsWith("only", StringComparison.OrdinalIgnoreCase) || t.StartsWith("only after", StringComparison.OrdinalIgnoreCase)
            || t.Equals("off", StringComparison.OrdinalIgnoreCase) || t.Equals("off", StringComparison.OrdinalIgnoreCase)) return -1;
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0 ? Math.Min(v, 3600) : old;
    }

    /// <summary>Values as edited in the PropertyGrid.</summary>
    public Model Values
    {
        // Get-only: assigned once in the constructor. ApplyTo reads it, and the descriptor
        // wrappers and EyeEditor change its contents in place.
        get;
    }

    /// <summary>
    /// title, filter and categoryDisplay may each be null, which gives the default title, every
    /// property, and categories shown as declared. With a filter, only the properties it accepts
    /// for their category and name appear.
    /// </summary>
    public SettingsDialog(AppSettings s,
        string? title = null, Func<string, string, bool>? filter = null, Func<string, string>? categoryDisplay = null)
    {
        Text = title ?? "Settings – Transceiver and spots";
        Width = 800;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        // Values must exist before Filter and CategoryDisplay are set on it. Both must be set
        // before the grid receives it as SelectedObject, because ModelDescriptor reads them each
        // time the grid asks for properties.
        Values = ModelFrom(s);
        Icon = AppIcon.Get();
        Values.Filter = filter;
        Values.CategoryDisplay = categoryDisplay;

        // Categorized sorting orders the groups by their category text, which is why Model's
        // categories carry numeric prefixes.
        var grid = new PropertyGrid
        {
            Dock = DockStyle.Fill,
            SelectedObject = Values,
            ToolbarVisible = false,
            PropertySort = PropertySort.Categorized,
        };
        // v0.9.9.2 (user feedback): row click toggles checkboxes.
        HookCheckBoxes(grid);
        // v0.9.9.4: the eye on a secret redraws immediately – reassigning the object makes
        // the grid read the attributes again.
        Values.SecretToggled = () => { grid.SelectedObject = null; grid.SelectedObject = Values; };
        // RightToLeft flow puts the first added button at the right edge, so Cancel sits rightmost
        // with OK to its left.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);

        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(6),
            Text = "The skimmer never transmits (no PTT, no transmit commands). " +
                   "A click on a signal tunes the TRX, the TRX frequency is shown as a red triangle at the right of the waterfall.",
        };

        // Order matters for docking. WinForms lays out docked controls starting from the last
        // added, so the Fill grid, added first, is laid out last and takes only the space left
        // between the Top hint and the Bottom button bar.
        Controls.Add(grid);
        Controls.Add(hint);
        Controls.Add(bottom);
        _grid = grid;
        // Maps Enter and Esc to the two buttons, whose DialogResult values close the dialog with
        // OK or Cancel.
        AcceptButton = ok;
        CancelButton = cancel;

        // Hamlib model list: on open, the stored model number is resolved to its name
        // from the device list of the configured rigctld.
        var haPath = s.EffectiveRigctldPath;
        // Path and number are captured from the settings as they were when the dialog was built,
        // so the later lookup compares against the originally stored model number.
        var haModel = s.RigctldModel;
        // Runs when the window is first shown. GetAsync fetches the device list of that rigctld,
        // and the continuation may run off the UI thread, which is why it touches the form only
        // through BeginInvoke.
        Shown += (_, _) => HamlibModels.GetAsync(haPath).ContinueWith(t =>
        {
            // A null list (no device list available) leaves the numeric entry as it is; a dialog
            // closed before the list arrived is skipped too.
            if (t.Result == null || IsDisposed) return;
            try
            {
                // BeginInvoke can throw when the window closes between the IsDisposed check and
                // this call; the catch only logs that case.
                BeginInvoke(new Action(() =>
                {
                    // Replaces the text only while it still resolves to the number stored at open;
                    // if the user already picked another model meanwhile, that choice is kept.
                    // Example: stored 1024 shown numerically, the list arrives, the text still
                    // gives 1024, so it becomes the display form built from the list.
                    if (HamlibModels.NumberOf(Values.RigctldModel) is { } n && n == haModel)
                    {
                        Values.RigctldModel = HamlibModels.Display(haModel, t.Result);
                        // The value was set on the model directly, not through the grid, so
                        // without this refresh the grid would keep showing the old text.
                        grid.Refresh();
                    }
                }));
            }
            catch (Exception ex) { ZbLog.Ignored("SettingsDialog.SettingsDialog", ex); }
        });
    }

    /// <summary>
    /// Sizing failures, for example from the reflection in MoveSplitter, are logged and swallowed,
    /// so the dialog still opens at the 800 × 640 size set in the constructor.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try { FitToContent(); }                 // the grid only knows its last user width
        catch (Exception ex) { ZbLog.Ignored("SettingsDialog.OnLoad", ex); }
    }

    /// <summary>
    /// Sizes the dialogue so that text is not cut off: splitter where the left column
    /// needs it (<see cref="DeviceDpi"/>-aware), yet fits (max 45 % of dialogue); dialogue width
    /// to the value column; shifted so that it does not leave the screen.
    /// </summary>
    internal void FitToContent()
    {
        var grid = _grid;
        var font = grid.Font;
        // Scale factor relative to 96 DPI. At 144 DPI it is 1.5, which turns the 22/12/8/620 pixel
        // constants below into 33/18/12/930.
        float dpi = this.DeviceDpi / 96f;
        int nameW = 0, valW = 0;
        // Goes through the same wrapped descriptors the grid shows, via ModelDescriptor, so
        // properties removed by the filter or the DXpedition switch don't widen the dialog.
        foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(Values))
        {
            // Non-browsable helpers such as Filter, CategoryDisplay and ShownSecrets are skipped.
            if (!p.IsBrowsable) continue;
            nameW = Math.Max(nameW, TextRenderer.MeasureText(p.DisplayName, font).Width);
            var samples = new List<string>();
            // The current value is measured as displayed, through the property's converter
            // ('on'/'off' for checkbox rows); a converter that throws only loses this one sample.
            try { samples.Add(p.Converter.ConvertToString(p.GetValue(Values)) ?? ""); } catch (Exception ex) { ZbLog.Ignored("SettingsDialog.FitToContent", ex); }
            try
            {
                // Every dropdown choice is measured too, so the value column fits the longest
                // entry even when another one is selected; a null collection counts as empty.
                if (p.Converter.GetStandardValuesSupported())
                    foreach (var v in p.Converter.GetStandardValues() ?? new TypeConverter.StandardValuesCollection(Array.Empty<object>()))
                        samples.Add(p.Converter.ConvertToString(v) ?? "");
            }
            catch (Exception ex) { ZbLog.Ignored("SettingsDialog.FitToContent", ex); }
            // After the loop, valW is the widest value text over all properties and choices, and
            // nameW is the widest label.
            foreach (var s in samples) valW = Math.Max(valW, TextRenderer.MeasureText(s, font).Width);
        }
        int split = (int)Math.Round(22 * dpi), margin = (int)Math.Round(12 * dpi);
        int vsb = SystemInformation.VerticalScrollBarWidth;
        // Example at 96 DPI: nameW 200 and valW 300 with a 17 px scrollbar give leftWant 200 + 22
        // + 12 = 234 and rightWant 300 + 12 + 17 = 329.
        int leftWant = nameW + split + margin, rightWant = valW + margin + vsb;
        // The working area of the screen holding the owner (or this dialog, without an owner)
        // bounds both the width and the placement below.
        var work = Screen.FromControl(Owner ?? this).WorkingArea;
        // chrome is the non-client width (borders) plus one more scrollbar width; margins is a
        // small DPI-scaled reserve.
        int chrome = Width - ClientSize.Width + vsb, margins = (int)Math.Round(8 * dpi);
        // Width is at least 620 px scaled by DPI and at most the working-area width. Continuing
        // the example with chrome 33 and margins 8: 234 + 329 + 33 + 8 = 604, which is raised to
        // 620.
        int desired = Math.Clamp(leftWant + rightWant + chrome + margins, (int)Math.Round(620 * dpi), work.Width);
        Width = desired;
        // Caps the label column at 45 % of the grid's client width. With a 600 px grid the cap is
        // 270, so a leftWant of 234 is used as is, while a leftWant of 400 would be cut to 270.
        int splitter = Math.Min(leftWant, (int)(grid.ClientSize.Width * 0.45));
        MoveSplitter(grid, splitter);
        // Re-centring is done only relative to an owner; otherwise the position is left as it is.
        if (Owner != null)
        {
            // Centres over the owner, then clamps so the dialog stays inside the working area.
            // Math.Max keeps the upper bound from falling below the lower one when the dialog is
            // wider than the area, where Math.Clamp would throw. Example: owner at 1500 and 400
            // wide, dialog 1000 wide, area 0 – 1920: 1500 − 300 = 1200, clamped to 920.
            Left = Math.Clamp(Owner.Left + (Owner.Width - Width) / 2, work.Left, Math.Max(work.Left, work.Right - Width));
            Top = Math.Clamp(Owner.Top + (Owner.Height - Height) / 2, work.Top, Math.Max(work.Top, work.Bottom - Height));
        }
        SplitterX = splitter; ValueColumnWanted = rightWant; LabelColumnWanted = leftWant;  // for tests
    }
    /// <summary>
    /// Results of the last FitToContent: the splitter position applied, and the value and label
    /// column widths it wanted. All stay 0 until it has run.
    /// </summary>
    internal int SplitterX { get; private set; }
    internal int ValueColumnWanted { get; private set; }
    internal int LabelColumnWanted { get; private set; }

    /// <summary>
    /// The PropertyGridView splitter is internal in .NET Core – moved
    /// via reflection. v0.9.9.3: this is the only way to widen the left column.
    /// </summary>
    private static void MoveSplitter(PropertyGrid g, int x)
    {
        // Searches only the grid's direct child controls and calls the first one that has a
        // MoveSplitterTo method. If none has it, the splitter stays where it is.
        foreach (Control c in g.Controls)
        {
            // Looks up public and non-public instance methods by name; the argument array passes x
            // as the single argument.
            var m = c.GetType().GetMethod("MoveSplitterTo", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m != null) { m.Invoke(c, new object[] { x }); return; }
        }
    }

    /// <summary>
    /// Test: searches the grid tree for a field with the given display name and
    /// selects it (render test without mouse clicks on the field).
    /// </summary>
    internal bool RenderSelect(string displayName)
    {
        _grid.Refresh();            // v0.9.9.7: fields appear right when headers expand
        // Starts from the current selection and climbs to the root. With nothing selected there is
        // no root, and the search returns false.
        var item = _grid.SelectedGridItem;
        while (item?.Parent is { } p) item = p;
        // Pre-order walk over the item and all its descendants, including category rows, so a
        // category label can also match.
        IEnumerable<GridItem> All(GridItem i) => new[] { i }.Concat(i.GridItems.Cast<GridItem>().SelectMany(All));
        // Exact, case-sensitive label match. When rows share a label, as the several 'Host' and
        // 'Port' rows do, the first in walk order wins.
        var hit = item == null ? null : All(item).FirstOrDefault(i => i.Label == displayName);
        if (hit != null) _grid.SelectedGridItem = hit;
        return hit != null;
    }

    /// <summary>Test: change Hamlib model via the name box.</summary>
    internal void RenderSetModel(string text)
    {
        // Sets the model text directly, bypassing converters and the editor; the refresh then
        // makes the grid show it.
        Values.RigctldModel = text;
        // Only direct children are checked, and the grid is one of them.
        foreach (Control c in Controls) if (c is PropertyGrid g) g.Refresh();
    }

    /// <summary>Photo of the runtime settings as an editable <see cref="Model"/>.</summary>
    internal static Model ModelFrom(AppSettings s) => new()
    {
        Backend = s.RigBackend,
        CwPitchHz = s.CwPitchHz,
        CwDisplay = s.CwDisplay,
        CwReverse = s.CwReverse,
        SetMode = s.RigSetMode,
        RigctldHost = s.RigctldHost,
        RigctldPort = s.RigctldPort,
        RigctldAutoStart = s.RigctldAutoStart,
        RigctldPath = s.EffectiveRigctldPath,
        RigctldModel = HamlibModels.Display(s.RigctldModel, null),   // display name (resolved via device list)
        RigctldComPort = s.RigctldComPort,
        RigctldBaud = s.RigctldBaud,
        PollMs = PollText(s.RigPollMs),
        ModePoll = ModePollText(s.RigModePollSec),
        FreqOnly = s.RigFreqOnly > 0 ? "on" : s.RigFreqOnly < 0 ? "off" : VoiceAuto,
        MinGap = GapText(s.RigMinGapMs),
        RigctldTimeout = s.RigctldTimeout,
        RigctldRetry = s.RigctldRetry,
        RigctldPostWriteDelay = s.RigctldPostWriteDelay,
        RigctldStopBits = s.RigctldStopBits,
        RigctldHandshake = s.RigctldHandshake,
        RigctldDtr = s.RigctldDtr,
        RigctldRts = s.RigctldRts,
        DxLabHost = s.DxLabHost,
        DxLabPort = s.DxLabPort,
        TelnetEnabled = s.TelnetEnabled,
        TelnetPort = s.TelnetPort,
        TelnetLocalOnly = s.TelnetLocalOnly,
        OwnCall = s.OwnCall,
        DedupeMinutes = s.SpotDedupeMinutes,
        SpotStrict = s.SpotStrict,
        TelnetPassword = DaldeLia.Core.Lookup.SecretText.Unprotect(s.TelnetPassword),
        TelnetCqOnly = s.TelnetCqOnly,
        TelnetAllowCommands = s.TelnetAllowCommands,
        TelnetCommandUser = s.TelnetCommandUser,
        TelnetMaxClients = s.TelnetMaxClients,
        TelnetRttySpots = s.TelnetRttySpots,
        OperatorName = s.OperatorName,
        OperatorQth = s.OperatorQth,
        OperatorGrid = s.OperatorGrid,
        RecordFolder = s.RecordFolder,
        RecordFloat32 = s.RecordFloat32,
        ShowRenderStats = s.RenderStatsChosen && s.ShowRenderStats,
        MyLocator = s.MyLocator,
        DxMinKm = s.DxMinKm,
        Decoder = StoredUi.IsClassic(s.CwDecoder) ? "Classic" : "Viterbi",
        CwRegion = BandPlan.RegionNames[BandPlan.RegionOf(s.CwRegion)],
        ShowNonCwRate = s.ShowNonCwRate,
        IqOutEnabled = s.IqOutEnabled,
        IqOutDevice = s.IqOutDevice,
        UdpSpotsEnabled = s.UdpSpotsEnabled,
        UdpSpotsHost = s.UdpSpotsHost,
        UdpSpotsPort = s.UdpSpotsPort,
        N1mmSpectrumEnabled = s.N1mmSpectrumEnabled,
        N1mmSpectrumHost = s.N1mmSpectrumHost,
        N1mmSpectrumPort = s.N1mmSpectrumPort,
        N1mmSpectrumIntervalMs = AppSettings.ClampN1mmSpectrumIntervalMs(s.N1mmSpectrumIntervalMs),
        N1mmAutoStart = s.N1mmAutoStart,
        N1mmExePath = s.N1mmExePath,
        N1mmRadioInfoEnabled = s.N1mmRadioInfoEnabled,
        N1mmRadioInfoPort = s.N1mmRadioInfoPort,
        LookupService = Array.IndexOf(DaldeLia.Core.Lookup.CallLookupFactory.Services, s.LookupService) >= 0 ? s.LookupService : "Off",
        CallDatabase = AppSettings.EffectiveDatabase(s.CallDatabase, s.LookupService),
        QrzUser = s.QrzUser,
        QrzPassword = SecretShown(s.QrzPassword),
        HamQthUser = s.HamQthUser,
        HamQthPassword = SecretShown(s.HamQthPassword),
        DxUpKHz = s.DxUpKHz,
        DxRstShow = s.DxRstShow,
        SpeechEnabled = s.SpeechEnabled,
        SpeechVoice = string.IsNullOrWhiteSpace(s.SpeechVoice) ? VoiceAuto : s.SpeechVoice,
        SpeechRate = s.SpeechRate,
        SpeechVolume = s.SpeechVolume,
        SpeechDuckDb = s.SpeechDuckDb,
    };

    /// <summary>Takes the edited values back into the settings.</summary>
    public void ApplyTo(AppSettings s) => ApplyModel(Values, s);

    /// <summary>
    /// Shared takeover of an edited <see cref="Model"/> into the settings.
    /// </summary>
    internal static void ApplyModel(Model v, AppSettings s)
    {
        // Fields are copied, trimmed or clamped one by one, and text that cannot be parsed keeps
        // the setting's previous value where a *Value helper or NumberOf is used. Order matters in
        // two places: oldDb must be derived before LookupService is overwritten, and
        // NormalizeSpeech runs last on the speech values written just before it.
        s.RigBackend = v.Backend;
        // Pitch is clamped to 200 – 1200 Hz: 150 becomes 200, and 1500 becomes 1200.
        s.CwPitchHz = Math.Clamp(v.CwPitchHz, 200, 1200);
        s.CwDisplay = v.CwDisplay;
        s.CwReverse = v.CwReverse;
        s.RigSetMode = v.SetMode;
        s.RigctldHost = v.RigctldHost;
        s.RigctldPort = v.RigctldPort;
        s.RigctldAutoStart = v.RigctldAutoStart;
        {
            // v0.9.9.4 (user feedback): "Default" = no own path setting (empty, effective = pack rigctld);
            // explicit Pack path does not end up as a literal the next start but
            // remains automatic (update to newer package is taken over). Deviating paths remain.
            var p = (v.RigctldPath ?? "").Trim();
            // Case-insensitive comparison. If DefaultRigctldPath() returns D, then an entry of D
            // in other casing, after trimming, stores '', while any other path is stored trimmed.
            s.RigctldPath = string.Equals(p, AppSettings.DefaultRigctldPath(), StringComparison.OrdinalIgnoreCase) ? "" : p;
        }
        // Only a resolvable positive model number replaces the stored one. A name NumberOf can't
        // resolve, 0, or an empty box leaves the previous model.
        if (HamlibModels.NumberOf(v.RigctldModel) is { } mdl && mdl > 0) s.RigctldModel = mdl;
        s.RigctldComPort = v.RigctldComPort;
        s.RigctldBaud = v.RigctldBaud;
        // Each *Value call gets the current setting as its fallback, so unparsable text keeps it;
        // see those helpers for the ranges.
        s.RigPollMs = PollValue(v.PollMs, s.RigPollMs);
        s.RigModePollSec = ModePollValue(v.ModePoll, s.RigModePollSec);
        // Exact, case-sensitive match on the stored words; everything else, including 'automatic',
        // becomes 0.
        s.RigFreqOnly = v.FreqOnly == "on" ? 1 : v.FreqOnly == "off" ? -1 : 0;
        s.RigMinGapMs = GapValue(v.MinGap, s.RigMinGapMs);
        // The three Hamlib conf texts are stored trimmed and unparsed, and null becomes empty.
        s.RigctldTimeout = (v.RigctldTimeout ?? "").Trim();
        s.RigctldRetry = (v.RigctldRetry ?? "").Trim();
        s.RigctldPostWriteDelay = (v.RigctldPostWriteDelay ?? "").Trim();
        // Null falls back to 'Default' for each of the four serial options.
        s.RigctldStopBits = v.RigctldStopBits ?? "Default";
        s.RigctldHandshake = v.RigctldHandshake ?? "Default";
        s.RigctldDtr = v.RigctldDtr ?? "Default";
        s.RigctldRts = v.RigctldRts ?? "Default";
        s.DxLabHost = v.DxLabHost;
        s.DxLabPort = v.DxLabPort;
        s.TelnetEnabled = v.TelnetEnabled;
        s.TelnetPort = v.TelnetPort;
        s.TelnetLocalOnly = v.TelnetLocalOnly;
        // Stored trimmed and upper-cased, so a callsign typed in lower case is kept in capitals.
        s.OwnCall = (v.OwnCall ?? "").Trim().ToUpperInvariant();
        // Client limit is clamped to 1 – 100: 0 becomes 1, and 500 becomes 100.
        s.TelnetMaxClients = Math.Clamp(v.TelnetMaxClients, 1, 100);
        // Negative minutes become 0, which the field's help text calls off; fractional minutes
        // pass through.
        s.SpotDedupeMinutes = Math.Max(0, v.DedupeMinutes);
        s.SpotStrict = v.SpotStrict;
        // v0.9.9.3: an unchanged password is not written again – the setting keeps
        // its protected value.
        if ((v.TelnetPassword ?? "") != DaldeLia.Core.Lookup.SecretText.Unprotect(s.TelnetPassword))
            s.TelnetPassword = DaldeLia.Core.Lookup.SecretText.Protect(v.TelnetPassword ?? "");
        // The password comparison just above works on plaintext on both sides, because ModelFrom
        // unprotected the Telnet password into the model. Unlike the QRZ and HamQTH fields, no
        // placeholder is involved.
        s.TelnetCqOnly = v.TelnetCqOnly;
        s.TelnetRttySpots = v.TelnetRttySpots;
        s.TelnetAllowCommands = v.TelnetAllowCommands;
        // The command user is normalised like OwnCall; empty stays empty.
        s.TelnetCommandUser = (v.TelnetCommandUser ?? "").Trim().ToUpperInvariant();
        s.UdpSpotsEnabled = v.UdpSpotsEnabled;
        // A blank host falls back to 127.0.0.1. Below it, a port outside 1 – 65535 falls back to
        // 12060, so 0 or 70000 both give 12060.
        s.UdpSpotsHost = string.IsNullOrWhiteSpace(v.UdpSpotsHost) ? "127.0.0.1" : v.UdpSpotsHost.Trim();
        s.UdpSpotsPort = v.UdpSpotsPort is >= 1 and <= 65535 ? v.UdpSpotsPort : 12060;
        s.N1mmSpectrumEnabled = v.N1mmSpectrumEnabled;
        // Same host and port fallback for the spectrum target, with 13064 as the port default.
        s.N1mmSpectrumHost = string.IsNullOrWhiteSpace(v.N1mmSpectrumHost) ? "127.0.0.1" : v.N1mmSpectrumHost.Trim();
        s.N1mmSpectrumPort = v.N1mmSpectrumPort is >= 1 and <= 65535 ? v.N1mmSpectrumPort : 13064;
        // The same AppSettings clamp is applied when the model is built, so both directions agree
        // on the range.
        s.N1mmSpectrumIntervalMs = AppSettings.ClampN1mmSpectrumIntervalMs(v.N1mmSpectrumIntervalMs);
        s.N1mmAutoStart = v.N1mmAutoStart;
        // Trims spaces and then surrounding double quotes, so a path pasted in quotes is stored
        // without them.
        s.N1mmExePath = (v.N1mmExePath ?? "").Trim().Trim('"');
        s.N1mmRadioInfoEnabled = v.N1mmRadioInfoEnabled;
        // A RadioInfo port outside 1 – 65535 reverts to 12060.
        s.N1mmRadioInfoPort = v.N1mmRadioInfoPort is >= 1 and <= 65535 ? v.N1mmRadioInfoPort : 12060;
        // Derived from an empty stored choice and the service still in the settings, before the
        // next line changes it: it is what 'automatic' meant until now.
        var oldDb = AppSettings.EffectiveDatabase("", s.LookupService);
        s.LookupService = v.LookupService ?? "Off";
        // Anything other than exactly 'HamQTH' counts as QRZ.com.
        var newDb = v.CallDatabase == "HamQTH" ? "HamQTH" : "QRZ.com";
        // A database that was automatic (empty) stays automatic if the user left it at what
        // automatic produced; otherwise the explicit choice is stored. Example: stored '', old
        // service giving 'QRZ.com', user keeps 'QRZ.com', so it stays ''. If the user picks
        // 'HamQTH', 'HamQTH' is stored from then on.
        s.CallDatabase = (string.IsNullOrEmpty(s.CallDatabase) && newDb == oldDb) ? "" : newDb;
        s.QrzUser = (v.QrzUser ?? "").Trim();
        // SecretApply keeps the protected value when the field still shows the placeholder, and
        // protects new text otherwise; the HamQTH password below follows the same rule.
        s.QrzPassword = SecretApply(v.QrzPassword, s.QrzPassword);
        s.HamQthUser = (v.HamQthUser ?? "").Trim();
        s.HamQthPassword = SecretApply(v.HamQthPassword, s.HamQthPassword);
        s.OperatorName = v.OperatorName ?? "";
        s.OperatorQth = v.OperatorQth ?? "";
        s.OperatorGrid = (v.OperatorGrid ?? "").Trim().ToUpperInvariant();
        // A blank folder keeps the previous one instead of clearing it.
        if (!string.IsNullOrWhiteSpace(v.RecordFolder)) s.RecordFolder = v.RecordFolder.Trim();
        // Below, ShowRenderStats is compared with the value ModelFrom displayed, which is on only
        // when it was chosen before, so confirming the dialog unchanged never marks it as chosen.
        // Example: chosen false and stored true are shown as off; if it is left off, nothing is
        // written.
        s.RecordFloat32 = v.RecordFloat32;
        // v0.9.9.24: remember that the user chose it explicitly.
        if (v.ShowRenderStats != (s.RenderStatsChosen && s.ShowRenderStats)) { s.ShowRenderStats = v.ShowRenderStats; s.RenderStatsChosen = true; }
        // v0.9.9.27 (user feedback): home locator – only a valid 4/6-character grid is taken over; distance in the call list is measured to this.
        var loc = (v.MyLocator ?? "").Trim().ToUpperInvariant(); if (DaldeLia.Core.Spots.Cty.LocatorToLatLon(loc) != null) s.MyLocator = loc;
        // The distance threshold is clamped to 0 – 20000 km. The locator just above is taken only
        // when LocatorToLatLon returns a position for it; otherwise the old locator stays.
        s.DxMinKm = Math.Clamp(v.DxMinKm, 0, 20000);
        // Normalised through IsClassic: whatever it accepts as classic is stored 'Classic', and
        // everything else 'Viterbi'.
        s.CwDecoder = StoredUi.IsClassic(v.Decoder) ? "Classic" : "Viterbi";
        // Round-trips through RegionOf and RegionNames, so only one of the canonical region names
        // is stored.
        s.CwRegion = BandPlan.RegionNames[BandPlan.RegionOf(v.CwRegion)];
        s.ShowNonCwRate = v.ShowNonCwRate;
        // I/Q out: only the setting; the audio device is opened on the next decoder tuning
        s.IqOutEnabled = v.IqOutEnabled;
        // Null becomes empty.
        s.IqOutDevice = v.IqOutDevice ?? "";
        // v0.9.9.18 (user feedback): offset UP/DOWN up to ±20 kHz (negative = DOWN).
        s.DxUpKHz = double.IsFinite(v.DxUpKHz) ? Math.Clamp(Math.Round(v.DxUpKHz, 2), -20.0, 20.0) : 2.0;
        // For the offset above, NaN or infinity gives 2.0; otherwise the value is rounded to two
        // decimals and then clamped to ±20. For example, 3.456 gives 3.46, and −25 gives −20.
        s.DxRstShow = v.DxRstShow;
        s.SpeechEnabled = v.SpeechEnabled;
        // Empty text, or text that StoredUi.Store maps to 'automatic', is stored empty; any other
        // voice name is stored trimmed.
        s.SpeechVoice = string.IsNullOrWhiteSpace(v.SpeechVoice) || StoredUi.Store(v.SpeechVoice) == VoiceAuto ? "" : v.SpeechVoice.Trim();
        s.SpeechRate = v.SpeechRate;
        s.SpeechVolume = v.SpeechVolume;
        s.SpeechDuckDb = v.SpeechDuckDb;
        // Called after all four speech fields are written, so it sees the new values together.
        s.NormalizeSpeech();
    }

    /// <summary>Fields that only apply to rigctld backend – hidden for other modes.</summary>
    internal static readonly HashSet<string> RigctldOnly = new(StringComparer.Ordinal)
    {
        "RigctldHost", "RigctldPort", "RigctldAutoStart", "RigctldPath", "RigctldBaud",
        "RigctldStopBits", "RigctldHandshake", "RigctldTimeout", "RigctldRetry", "RigctldPostWriteDelay",
        // v0.6.1: poll mode
        "FreqOnly", "ModePoll",
    };

    /// <summary>Values as edited in the PropertyGrid.</summary>
    [TypeDescriptionProvider(typeof(ModelDescriptionProvider))]
    public sealed class Model
    {
        /// <summary>
        /// Optional extra filter (category, name → <c>true</c> = property is shown).
        /// <c>null</c> = everything.
        /// </summary>
        [System.ComponentModel.Browsable(false)] public Func<string, string, bool>? Filter { get; set; }

        /// <summary>
        /// Optional display text for category labels; categories themselves stay English.
        /// </summary>
        [Browsable(false)] public Func<string, string>? CategoryDisplay { get; set; }

        /// <summary>v0.9.9.4 (user feedback): eye toggle redraws the grid immediately.</summary>
        [Browsable(false)] public Action? SecretToggled { get; set; }

        /// <summary>Whether the Telnet password is shown in plain text.</summary>
        [Browsable(false)] public bool SecretShown
        {
            // A view over ShownSecrets for the Telnet password only. Setting it adds or removes
            // that name, so it and the eye editor share one state.
            get => ShownSecrets.Contains("TelnetPassword");
            set { if (value) ShownSecrets.Add("TelnetPassword"); else ShownSecrets.Remove("TelnetPassword"); }
        }

        /// <summary>
        /// v0.9.9.3 (user feedback): names of the secrets currently shown in plain text;
        /// all others keep <see cref="PasswordPropertyTextAttribute"/>.
        /// </summary>
        [Browsable(false)] public HashSet<string> ShownSecrets { get; } = new(StringComparer.Ordinal);

        /// <summary>Secrets shown with the eye editor.</summary>
        internal static readonly string[] EyeSecrets = { "TelnetPassword", "QrzPassword" };

        // ---------------------------- Transceiver ----------------------------
        [DisplayName("Control")]
        [Description("None, rigctld (Hamlib; shipped from v0.9.9.1, previously e.g. rigctld-wsjtx.exe from WSJT-X), or DXLab (Commander TCP port). " +
                     "A COM port can be used by only ONE program – if Commander is running, choose 'DXLab'.")]
        [TypeConverter(typeof(BackendConverter))]
        [RefreshProperties(RefreshProperties.All)]
        [Category("1 Transceiver")]
        public string Backend { get; set; } = "None";

        /// <summary>
        /// Any int is accepted in the grid; ApplyModel clamps it to 200 – 1200 Hz.
        /// </summary>
        [DisplayName("CW pitch (Hz)")]
        [Description("CW pitch of the transceiver (FT-1000MP: PITCH control, 300…1050 Hz). A clicked signal is placed at this pitch.")]
        [Category("1 Transceiver")]
        public int CwPitchHz { get; set; } = 700;

        /// <summary>
        /// Stored values are the two words in DisplayConverter, which the grid shows through
        /// StoredUi.Show.
        /// </summary>
        [DisplayName("Frequency display in CW")]
        [Description("Carrier: in CW the TRX shows the transmit frequency (FT-1000MP menu 3-0 = offset, factory default). " +
                     "BFO: the TRX shows the BFO frequency as in SSB (menu 3-0 = BFO) – then tuning is offset by the pitch.")]
        [TypeConverter(typeof(DisplayConverter))]
        [Category("1 Transceiver")]
        public string CwDisplay { get; set; } = "Traeger";

        /// <summary>
        /// Like every bool in Model, this row is rewrapped by ModelDescriptor as a CheckProperty,
        /// so it shows as a painted checkbox with on/off text and toggles on a click or Space.
        /// </summary>
        [DisplayName("CW-R (opposite sideband)")]
        [Description("The TRX operates in CW-R (signal below the BFO). Important for the BFO display and sound-card operation.")]
        [Category("1 Transceiver")]
        public bool CwReverse { get; set; }

        /// <summary>
        /// Stored as one of ModeConverter's three values.
        /// </summary>
        [DisplayName("Set mode when tuning")]
        [Description("Unchanged, CW, or CWR (Hamlib 'M CW 0' or Commander CmdSetMode).")]
        [TypeConverter(typeof(ModeConverter))]
        [Category("1 Transceiver")]
        public string SetMode { get; set; } = "Unchanged";

        /// <summary>
        /// Text rather than int so the field can hold 'automatic'. PollText and PollValue convert
        /// to and from the stored milliseconds, and the dropdown offers common values but allows
        /// typing.
        /// </summary>
        [DisplayName("Poll interval (ms)")]
        [Description("How often the frequency is read via CAT. \u201cautomatic\u201d follows the rigctld baud rate: up to 1200 Bd 1500 ms, " +
                     "up to 2400 Bd 1000 ms, from 4800 Bd 400 ms (as until v0.5.8, e.g. FT-1000MP). Timeout per request then 3 s / 2 s / 1 s. " +
                     "Or enter a number (100 … 10000 ms). Slow TRX (e.g. 1200 Bd) need ≥ 1000 ms.")]
        [TypeConverter(typeof(PollConverter))]
        [Category("1 Transceiver")]
        public string PollMs { get; set; } = VoiceAuto;

        /// <summary>
        /// -1 in the settings appears here as 'only after tuning', and 0 as 'automatic'.
        /// </summary>
        [DisplayName("Poll mode")]
        [Description("How often \u201cRead mode via CAT\u201d (TRX menu) polls the mode. \u201cautomatic\u201d: from 4800 Bd every 5th poll " +
                     "(≈ 2 s, as before), below that ≈ every 10 s. \u201conly after tuning\u201d: only after connect and tune. Or enter seconds.")]
        [TypeConverter(typeof(ModePollConverter))]
        [Category("1 Transceiver")]
        public string ModePoll { get; set; } = VoiceAuto;

        /// <summary>
        /// Three states, stored as 1, -1 and 0 for 'on', 'off' and anything else.
        /// </summary>
        [DisplayName("Poll frequency only")]
        [Description("On: each poll is frequency only (get_freq); split/TX VFO is not addressed, the mode only after connect and tune " +
                     "(or if seconds are entered under \u201cPoll mode\u201d). For TRX that send a whole data block on every poll. " +
                     "\u201cautomatic\u201d: on for known frequency-only models (incl. Hamlib 16009), otherwise off.")]
        [TypeConverter(typeof(FreqOnlyConverter))]
        [Category("1 Transceiver")]
        public string FreqOnly { get; set; } = VoiceAuto;

        /// <summary>
        /// 'none' and '0' map to -1, and 'automatic' or empty to 0; see GapValue.
        /// </summary>
        [DisplayName("Minimum gap between requests (ms)")]
        [Description("The next CAT request at the earliest this long after the complete reply. \u201cautomatic\u201d: 300 ms for known slow models (incl. Hamlib 16009), otherwise none (as before). \u201cnone\u201d or a number (up to 5000 ms).")]
        [TypeConverter(typeof(GapConverter))]
        [Category("1 Transceiver")]
        public string MinGap { get; set; } = VoiceAuto;

        // ---------------------------- rigctld ----------------------------
        [DisplayName("Host")]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldHost { get; set; } = "127.0.0.1";

        /// <summary>
        /// Ports are plain ints edited through the grid's default integer converter, so non-numeric
        /// input is rejected before it reaches the model.
        /// </summary>
        [DisplayName("Port")]
        [Category("2 rigctld (Hamlib)")]
        public int RigctldPort { get; set; } = 4532;

        /// <summary>
        /// Shown with the effective path filled in by ModelFrom. ApplyModel stores empty again when
        /// it is left at the default, so the default path is never pinned.
        /// </summary>
        [DisplayName("Path to rigctld")]
        [Description("Default (leave empty or unchanged): the bundled Hamlib 4.7.2 in the program folder, " +
                     "…\\RENRERA-Skimmer-v0.9.9.1\\hamlib\\rigctld.exe (from v0.9.9.1; if it is missing, as before " +
                     "Werkzeuge\\hamlib\\rigctld.exe beside the version folders). A custom path is kept; an entry pointing at rigctld-wsjtx.exe from WSJT-X (C:\\WSJT\\wsjtx\\bin) " +
                     "is switched once at start to the bundled rigctld (old value in settings.json “RigctldPathBefore0991” and in diagnose.log).")]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldPath { get; set; } = "";

        /// <summary>
        /// Holds display text, not a number. ModelFrom shows the stored number through
        /// HamlibModels.Display, the Shown handler upgrades it once the list arrives, and
        /// ApplyModel parses a number back with NumberOf. RefreshProperties.All makes the grid
        /// re-query all rows after a change.
        /// </summary>
        [DisplayName("Hamlib model")]
        [Description("Transceiver from the device list of the installed Hamlib (“…” button: search box, e.g. type “1000”). " +
                     "Without a device list, enter the model number directly (e.g. 1024 = Yaesu FT-1000MP, 1 = Dummy).")]
        [Editor(typeof(HamlibModels.Editor), typeof(UITypeEditor))]
        [RefreshProperties(RefreshProperties.All)]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldModel { get; set; } = "1";

        /// <summary>
        /// Copied to the settings as entered, without validation.
        /// </summary>
        [DisplayName("COM port (CAT)")]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldComPort { get; set; } = "COM1";

        [DisplayName("Baud rate")]
        [Category("2 rigctld (Hamlib)")]
        public int RigctldBaud { get; set; } = 9600;

        /// <summary>
        /// Choices come from CatTiming.StopBitsValues, and the list is exclusive, so only those can
        /// be picked.
        /// </summary>
        [DisplayName("Stop bits")]
        [Description("Only when “Start rigctld automatically” is on: passed through to rigctld (--set-conf stop_bits). " +
                     "Default = preset of the Hamlib model.")]
        [TypeConverter(typeof(StopBitsConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldStopBits { get; set; } = "Default";

        /// <summary>
        /// Exclusive list from CatTiming.HandshakeValues; null reverts to 'Default' on apply.
        /// </summary>
        [DisplayName("Handshake")]
        [Description("Only when “Start rigctld automatically” is on: serial_handshake None, XONXOFF, or Hardware. " +
                     "Default = preset of the Hamlib model.")]
        [TypeConverter(typeof(HandshakeConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldHandshake { get; set; } = "Default";

        /// <summary>
        /// DTR and RTS share LineConverter and therefore the same exclusive choice list.
        /// </summary>
        [DisplayName("DTR")]
        [Description("Only when “Start rigctld automatically” is on: dtr_state ON/OFF (some interfaces are powered via DTR). " +
                     "Default = preset of the Hamlib model.")]
        [TypeConverter(typeof(LineConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldDtr { get; set; } = "Default";

        [DisplayName("RTS")]
        [Description("Only when “Start rigctld automatically” is on: rts_state ON/OFF. Default = preset of the Hamlib model.")]
        [TypeConverter(typeof(LineConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldRts { get; set; } = "Default";

        /// <summary>
        /// The dropdown offers 'automatic' and 'Default', but a number may be typed. ApplyModel
        /// stores it trimmed, with no range check in this dialog.
        /// </summary>
        [DisplayName("Hamlib timeout (ms)")]
        [Description("Only when “Start rigctld automatically” is on: --set-conf timeout (at least 500 ms). " +
                     "“automatic”: TT-585 1000 ms, otherwise the Hamlib preset; “Default” = Hamlib preset of the model.")]
        [TypeConverter(typeof(HamlibConfConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldTimeout { get; set; } = VoiceAuto;

        [DisplayName("Hamlib retries")]
        [Description("Only when “Start rigctld automatically” is on: --set-conf retry (0 … 5). " +
                     "“automatic”: TT-585 0, otherwise the Hamlib preset.")]
        [TypeConverter(typeof(HamlibConfConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldRetry { get; set; } = VoiceAuto;

        /// <summary>
        /// Same converter and storage rule as the timeout and retry fields.
        /// </summary>
        [DisplayName("Hamlib post_write_delay (ms)")]
        [Description("Only when “Start rigctld automatically” is on: pause after each write (--set-conf post_write_delay). " +
                     "“automatic”/“Default” = Hamlib preset (TT-585: 200 ms).")]
        [TypeConverter(typeof(HamlibConfConverter))]
        [Category("2 rigctld (Hamlib)")]
        public string RigctldPostWriteDelay { get; set; } = VoiceAuto;

        [DisplayName("Start rigctld automatically")]
        [Description("RENRERA-Skimmer starts rigctld with the following parameters, watches it " +
                     "(if it exits or the port is closed, it is restarted with increasing delay and reconnected), " +
                     "and stops it on close. Do not use this if another program (Commander, WSJT-X) is holding the COM port.")]
        [Category("2 rigctld (Hamlib)")]
        public bool RigctldAutoStart { get; set; }

        // ---------------------------- DXLab ----------------------------
        [DisplayName("Host")]
        [Category("3 DXLab Commander")]
        public string DxLabHost { get; set; } = "127.0.0.1";

        /// <summary>
        /// Copied to the settings unchanged.
        /// </summary>
        [DisplayName("Port")]
        [Description("Commander: Basisport + 2 (Standard 52002)")]
        [Category("3 DXLab Commander")]
        public int DxLabPort { get; set; } = 52002;

        // ---------------------------- Telnet ----------------------------
        [DisplayName("Spot server on")]
        [Category("4 Telnet spots")]
        public bool TelnetEnabled { get; set; }

        [DisplayName("Port")]
        [Description("7300 is usual; for RENRERA-Skimmer the default is 7901.")]
        [Category("4 Telnet spots")]
        public int TelnetPort { get; set; } = 7901;

        [DisplayName("Local only (127.0.0.1)")]
        [Description("Off = reachable on all network addresses (0.0.0.0) – you may need to allow the Windows Firewall. " +
                     "Reading spots (RBN Aggregator, logbook) works in both cases; SKIMMER commands from the network only with a password.")]
        [Category("4 Telnet spots")]
        public bool TelnetLocalOnly { get; set; }

        /// <summary>
        /// ApplyModel stores it trimmed and upper-cased.
        /// </summary>
        [DisplayName("Own callsign")]
        [Description("Spotter in the spot ('DX de CALL-#'). Without a callsign the spot server does not start.")]
        [Category("4 Telnet spots")]
        public string OwnCall { get; set; } = "";

        /// <summary>
        /// The model holds the unprotected password. Because its name is in EyeSecrets,
        /// SecretProperty supplies its PasswordPropertyText attribute from ShownSecrets; the
        /// attribute is not declared here.
        /// </summary>
        [DisplayName("Password")]
        [Description("As usual, “Require Password”: empty = no password prompt. SKIMMER commands from other computers exist only with a password; " +
                     "from this computer (127.0.0.1) also without. Shown as ●●● – eye/“…” button on the right: show or hide again. Stored encrypted (Windows user account).")]
        [Category("4 Telnet spots")]
        public string TelnetPassword { get; set; } = "";

        /// <summary>
        /// ApplyModel clamps it to 1 – 100.
        /// </summary>
        [DisplayName("Max. connections")]
        [Description("Further connections are rejected (default 20). A client that no longer reads is disconnected and does not hold up the others.")]
        [Category("4 Telnet spots")]
        public int TelnetMaxClients { get; set; } = 20;

        [DisplayName("Send only callsigns with CQ")]
        [Description("As usual, “Do not send callsigns without CQ”.")]
        [Category("4 Telnet spots")]
        public bool TelnetCqOnly { get; set; }

        [DisplayName("Send RTTY spots")]
        [Description("v0.9: send callsigns of the RTTY skimmer as a spot with mode RTTY (comment “RTTY … dB  45 BPS” like RBN, mark frequency). " +
                     "Reliable callsigns only, no blocked ones. UDP to N1MM+ remains CW only.")]
        [Category("4 Telnet spots")]
        public bool TelnetRttySpots { get; set; } = true;

        [DisplayName("Strict spot check")]
        [Description("On: spot only if the callsign was read at least twice identically on the same frequency within 5 min and is in MASTER.DTA " +
                     "(without MASTER.DTA: valid ITU prefix); DX also once immediately after “DE” with a good signal and a valid prefix. " +
                     "“CQ” only with a truly decoded CQ/TEST shortly before. Affects only spot output – never decoding or the text display.")]
        [Category("4 Telnet spots")]
        public bool SpotStrict { get; set; } = true;

        [DisplayName("Allow SKIMMER commands")]
        [Description("As usual, “Allow SKIMMER commands”: SKIMMER/QSY (tune the TRX), SKIMMER/LO_FREQ (SDR center), SKIMMER/START/STOP, " +
                     "SKIMMER/STATUS, SKIMMER/SETT, and “To ALL” messages when clicking. From other computers only with a password.")]
        [Category("4 Telnet spots")]
        public bool TelnetAllowCommands { get; set; } = true;

        /// <summary>
        /// Stored trimmed and upper-cased on apply.
        /// </summary>
        [DisplayName("Only from this user")]
        [Description("As usual, “Only from this user”: SKIMMER commands only from this callsign (empty = from all).")]
        [Category("4 Telnet spots")]
        public string TelnetCommandUser { get; set; } = "";

        /// <summary>
        /// Negative values become 0 on apply; double allows fractional minutes.
        /// </summary>
        [DisplayName("Repeat lockout (minutes)")]
        [Description("Spot the same callsign within ±0.5 kHz again only after this time (0 = off). Affects only spot output (Telnet, spot list) – never decoding or the text display.")]
        [Category("4 Telnet spots")]
        public double DedupeMinutes { get; set; } = 10;

        // ---------------------------- UDP spots (N1MM format) ----------------------------
        [DisplayName("Send UDP spots")]
        [Description("On: each spot also goes as a UDP packet in the N1MM Logger+ spot format (<spot> … </spot>) to address and port. " +
                     "Off by default. Receivers e.g. programs that read N1MM spots (panorama/SDR programs). " +
                     "N1MM Logger+ itself accepts spots only via Telnet (spot server above).")]
        [Category("4a UDP spots (N1MM format)")]
        public bool UdpSpotsEnabled { get; set; }

        /// <summary>
        /// Category order comes from alphabetical sorting of these texts. '4 Telnet spots' sorts
        /// before '4a UDP…', and '4a UDP…' before '4a2…', because a space sorts before letters and
        /// digits.
        /// </summary>
        [DisplayName("Address")]
        [Description("IP address or host name of the receiver (default 127.0.0.1 = this computer; x.x.x.255 = to everyone on the network).")]
        [Category("4a UDP spots (N1MM format)")]
        public string UdpSpotsHost { get; set; } = "127.0.0.1";

        /// <summary>
        /// A port outside 1 – 65535 reverts to 12060 on apply.
        /// </summary>
        [DisplayName("Port")]
        [Description("UDP port of the receiver (default 12060 as in N1MM).")]
        [Category("4a UDP spots (N1MM format)")]
        public int UdpSpotsPort { get; set; } = 12060;

        // ---------------------------- N1MM+ mode (N1MM+ button) ----------------------------
        [DisplayName("Send spectrum to N1MM+")]
        [Description("On (default): with the N1MM+ button down and an SDR source, the spectrum goes at the set interval (default 100 ms = 10 times per second) " +
                     "as a UDP packet <Spectrum> (format like CW Skimmer, name “RENRERA-Skimmer”) to N1MM+. In N1MM+: Window → Spectrum Display, choose source “RENRERA-Skimmer”.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public bool N1mmSpectrumEnabled { get; set; } = true;

        [DisplayName("Spectrum: address")]
        [Description("Computer running N1MM+ (default 127.0.0.1 = this computer).")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public string N1mmSpectrumHost { get; set; } = "127.0.0.1";

        [DisplayName("Spectrum: port")]
        [Description("UDP port of the spectrum in N1MM+ (default 13064, fixed in N1MM+).")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public int N1mmSpectrumPort { get; set; } = 13064;

        /// <summary>
        /// Both ModelFrom and ApplyModel pass it through AppSettings.ClampN1mmSpectrumIntervalMs,
        /// so an out-of-range entry is corrected on the way in and on the way out.
        /// </summary>
        [DisplayName("Spectrum: interval (ms)")]
        [Description("Interval of spectrum packets to N1MM+ in milliseconds, 20 to 1000 (default 100 = 10 packets per second; " +
                     "e.g. 20, 50, 100, 150, 200, 333). Shorter = smoother, longer = calmer. " +
                     "Each packet contains a fresh column averaged over the columns since the last packet; the format stays the same (2048 values, under 8 KB). " +
                     "Limit: the waterfall yields about 23 columns per second (waterfall speed “Normal”; “Fast” about 47, RTL-SDR a bit more). " +
                     "If the interval is shorter than the column spacing (with “Normal” under about 43 ms, e.g. 20 ms), the packet rate drops to the column rate – columns are not sent twice.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public int N1mmSpectrumIntervalMs { get; set; } = 100;

        [DisplayName("Start N1MM+ automatically")]
        [Description("On (default): a click on the N1MM+ button first frees the COM port and hides the main window, " +
                     "then RENRERA starts N1MM+ – only if it is not already running (process N1MMLogger.net). " +
                     "Off: start N1MM+ yourself.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public bool N1mmAutoStart { get; set; } = true;

        /// <summary>
        /// Trimmed of spaces and surrounding quotes on apply.
        /// </summary>
        [DisplayName("N1MM+: program file")]
        [Description("Path to N1MMLogger.net.exe. Empty (default) = search automatically: " +
                     "C:\\Program Files (x86)\\N1MM Logger+\\N1MMLogger.net.exe, otherwise registry and Start menu. " +
                     "If the file is missing, RENRERA reports it; N1MM+ mode still turns on.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public string N1mmExePath { get; set; } = "";

        [DisplayName("Frequency from N1MM+")]
        [Description("On (default): with the N1MM+ button down, RENRERA reads the TRX frequency from N1MM+ UDP packets <RadioInfo> (TRX marker, SDR follows). " +
                     "In N1MM+ under Config → Configure Ports, Mode Control, Winkey, etc. → Broadcast Data, check “Radio” (target 127.0.0.1:12060). " +
                     "Tuning from RENRERA is then off – you tune in N1MM+.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public bool N1mmRadioInfoEnabled { get; set; } = true;

        /// <summary>
        /// A port outside 1 – 65535 reverts to 12060 on apply.
        /// </summary>
        [DisplayName("Frequency: UDP port")]
        [Description("Port on which RENRERA receives RadioInfo (default 12060 as in N1MM+). Bound with ReuseAddress; RENRERA’s own UDP spots to 12060 do not interfere.")]
        [Category("4a2 N1MM+ mode (N1MM+ button)")]
        public int N1mmRadioInfoPort { get; set; } = 12060;

        // ---------------------------- Callsign lookup ----------------------------
        [DisplayName("Service")]
        [Description("Off, QRZ.com (XML interface, full data only with a QRZ XML subscription), HamQTH (free access), or " +
                     "“QRZ.com, then HamQTH” (if QRZ.com finds nothing or does not reply, HamQTH is queried). Lookup via right-click; the QSO form (double-click) always queries QRZ.com, then HamQTH – all services with credentials, except when set to “Off”.")]
        [TypeConverter(typeof(LookupConverter))]
        [Category("4b Callsign lookup")]
        public string LookupService { get; set; } = "Off";

        /// <summary>
        /// Exclusive two-value list. ApplyModel may store empty instead of the chosen name when it
        /// equals what the automatic choice gave.
        /// </summary>
        [DisplayName("Callsign database")]
        [Description("QRZ.com (at least an XML subscription) or HamQTH (free). If a callsign in the call list is listed in the chosen database, " +
                     "a small globe appears in front of it in the call list (between the LoTW square and the callsign); a click on it opens its page (qrz.com or hamqth.com). " +
                     "QRZ.com only: listed callsigns in green in the call list (QRZ green). " +
                     "Without a QRZ.com XML subscription, RENRERA does not query qrz.com. Lookups are one at a time, at least 1 s apart, only with credentials and not when the service is “Off”.")]
        [TypeConverter(typeof(DatabaseConverter))]
        [Category("4b Callsign lookup")]
        public string CallDatabase { get; set; } = "QRZ.com";

        [DisplayName("QRZ.com: user")]
        [Category("4b Callsign lookup")]
        public string QrzUser { get; set; } = "";

        /// <summary>
        /// Holds either the '(saved)' placeholder or newly typed plaintext, and ApplyModel decides
        /// through SecretApply. Because its name is in EyeSecrets, SecretProperty replaces the
        /// declared PasswordPropertyText according to ShownSecrets.
        /// </summary>
        [DisplayName("QRZ.com: password")]
        [Description("Stored encrypted (Windows user account). Shown as ●●● – eye/“…” button on the right: show or hide again (a stored password appears only as “(saved)”).")]
        [PasswordPropertyText(true)]
        [Category("4b Callsign lookup")]
        public string QrzPassword { get; set; } = "";  // (saved)/plain → Apply

        [DisplayName("HamQTH: user")]
        [Category("4b Callsign lookup")]
        public string HamQthUser { get; set; } = "";

        /// <summary>
        /// Not in EyeSecrets, so it gets no eye wrapper: its declared PasswordPropertyText stays,
        /// and it is always masked.
        /// </summary>
        [DisplayName("HamQTH: password")]
        [Description("Stored encrypted (Windows user account).")]
        [PasswordPropertyText(true)]
        [Category("4b Callsign lookup")]
        public string HamQthPassword { get; set; } = "";  // (saved)/plain → Apply

        /// <summary>
        /// The operator fields share the '4 Telnet spots' category. On apply, name and QTH are
        /// copied with null as empty, while the grid is trimmed and upper-cased.
        /// </summary>
        [DisplayName("Operator: name")]
        [Category("4 Telnet spots")]
        public string OperatorName { get; set; } = "";

        [DisplayName("Operator: QTH")]
        [Category("4 Telnet spots")]
        public string OperatorQth { get; set; } = "";

        [DisplayName("Operator: grid")]
        [Category("4 Telnet spots")]
        public string OperatorGrid { get; set; } = "";

        /// <summary>
        /// FolderEditor gives the row a folder browser; a blank value is ignored on apply.
        /// </summary>
        [DisplayName("Folder")]
        [Description("Destination folder for “Record I/Q” (default: Documents\\RENRERA-Skimmer\\Aufnahmen). File name: " +
                     "ZB_<center>kHz_<rate>Hz_<date_time>.wav")]
        [Editor(typeof(FolderEditor), typeof(UITypeEditor))]
        [Category("5 I/Q recording")]
        public string RecordFolder { get; set; } = "";

        [DisplayName("32-bit float")]
        [Description("Off = 16-bit PCM (half the file size, ≈ 13 MB/min at 55.6 kHz), on = 32-bit float.")]
        [Category("5 I/Q recording")]
        public bool RecordFloat32 { get; set; }

        [DisplayName("Show “no CW” when throttling")]
        [Description("When the decoder is throttled, the status bar also shows how many channels per minute are discarded as “no CW” (FT8, carriers, noise). Off by default.")]
        [Category("6 Display")]
        public bool ShowNonCwRate { get; set; }

        [DisplayName("Frame rate in the status bar")]
        [Description("Diagnostics: show frame/s and the waterfall paint time.")]
        [Category("6 Display")]
        public bool ShowRenderStats { get; set; }

        /// <summary>
        /// Only text that LocatorToLatLon accepts is applied; anything else keeps the stored
        /// locator.
        /// </summary>
        [DisplayName("Home grid (DX only)")]
        [Description("Location for the distance in the call list (“DX only”): Maidenhead grid, 4 or 6 characters.")]
        [Category("6 Display")]
        public string MyLocator { get; set; } = "";

        /// <summary>
        /// Clamped to 0 – 20000 km on apply.
        /// </summary>
        [DisplayName("DX only from (km)")]
        [Description("“DX only” in the call list shows only stations whose entity (prefix → cty.dat) is farther away (default 3000 km). Display filter only.")]
        [Category("6 Display")]
        public double DxMinKm { get; set; } = 3000;

        [DisplayName("I/Q output on")]
        [Description("Outputs the I/Q stream of the SDR (SDR-IQ, RTL-SDR) as 96 kHz stereo (left = I, right = Q, 24 bit), e.g. to a virtual audio cable. " +
                     "Another program then gets the same live signal (source “Soundcard” there, cable output, 96 kHz). Usable about ±44 kHz around the center. Off by default; the decoder stays untouched.")]
        [Category("8 I/Q output (virtual cable)")]
        public bool IqOutEnabled { get; set; }

        /// <summary>
        /// Exclusive list of playback devices taken from IqOutput.DeviceNames when the grid asks
        /// for it.
        /// </summary>
        [DisplayName("Output device")]
        [Description("Playback device for I/Q output, e.g. “CABLE Input (VB-Audio Virtual Cable)”. Do not choose the device for speakers or monitor audio.")]
        [TypeConverter(typeof(OutDeviceConverter))]
        [Category("8 I/Q output (virtual cable)")]
        public string IqOutDevice { get; set; } = "";

        /// <summary>
        /// Stored as 'Viterbi' or 'Classic', normalised with StoredUi.IsClassic in both directions.
        /// </summary>
        [DisplayName("CW decoder")]
        [Description("Viterbi (default from v0.3.4): soft-evaluates the envelope together with the Morse tree, character language model, " +
                     "and callsign grammar – bridges fading and open spacing. Classic: the decoder of v0.3.3.1 (thresholds and time classes). " +
                     "Applies to newly created channels.")]
        [TypeConverter(typeof(DecoderConverter))]
        [Category("7 Decoder")]
        public string Decoder { get; set; } = "Viterbi";

        /// <summary>
        /// The list offers the region names, and ApplyModel stores the canonical name through
        /// RegionOf.
        /// </summary>
        [DisplayName("CW segments")]
        [Description("Decoder channels only in the CW range of the IARU band plan of the selected region (default: IARU Region 1). " +
                     "Outside (FT8/FT4, digital, SSB) there is no decoding; those ranges are dimmed and hatched in the waterfall and band scope. " +
                     "“None” decodes the whole band – high load from digital signals. Applies to newly created channels.")]
        [TypeConverter(typeof(RegionConverter))]
        [Category("7 Decoder")]
        public string CwRegion { get; set; } = "IARU Region 1";

        /// <summary>
        /// Rounded to 0.01 and clamped to ±20 on apply; a non-finite value becomes 2.
        /// </summary>
        [DisplayName("TX offset (kHz)")]
        [Description("“DXpedition” button: the TRX listens on the DX frequency (VFO A) and transmits offset by this amount (VFO B, split). " +
                     "Positive = UP (default 2 kHz UP), negative = DOWN; −20 … +20 kHz. An automatic split offset in the TRX menu is overwritten: " +
                     "RENRERA-Skimmer sets the TX frequency after turning split on, reads it back, and sets it again if it differs.")]
        [Category("9 DXpedition")]
        public double DxUpKHz { get; set; } = 2;

        [DisplayName("Show heard 599/5NN")]
        [Description("In DXpedition mode: if the DXpedition decodes a callsign and shortly afterwards (≤ 10 s) 599 or 5NN, the report appears immediately " +
                     "in magenta next to that callsign and above the DX callsign; the previous three remain and fade with age. Only what was decoded – nothing is filled in.")]
        [Category("9 DXpedition")]
        public bool DxRstShow { get; set; } = true;

        // ---------------------------- Speech output ----------------------------
        [DisplayName("Speech on")]
        [Description("F2 frequency full, F3 short (from 10 kHz), F4 mode, F5 VFO/split, F6 S-meter or SNR, F7 callsign (ICAO), F8 country/bearing/distance, F9 time UTC, F10 mute/on. Windows Speech (SAPI), offline. " +
                     "Off: the F keys do nothing (F10 is the Windows menu bar again).")]
        [Category("9b Speech output")]
        public bool SpeechEnabled { get; set; } = true;

        /// <summary>
        /// Empty or automatic choices are stored as empty text, which ModelFrom turns back into
        /// 'automatic'.
        /// </summary>
        [DisplayName("Voice")]
        [Description("Voice from Windows. “automatic”: Zira or David, otherwise the first English voice, otherwise the default voice.")]
        [TypeConverter(typeof(VoiceConverter))]
        [Category("9b Speech output")]
        public string SpeechVoice { get; set; } = VoiceAuto;

        /// <summary>
        /// Rate, volume and ducking are copied unchanged, and NormalizeSpeech then runs on them in
        /// ApplyModel.
        /// </summary>
        [DisplayName("Rate (−10 … +10)")]
        [Description("Speech rate, 0 = normal.")]
        [Category("9b Speech output")]
        public int SpeechRate { get; set; }

        [DisplayName("Volume (%)")]
        [Description("Announcement volume 0 … 100 %.")]
        [Category("9b Speech output")]
        public int SpeechVolume { get; set; } = 100;

        [DisplayName("Monitor ducking (dB)")]
        [Description("During an announcement the CW monitor tone is lowered by this many dB (not turned off) and then gently raised again " +
                     "(ramp 100/150 ms). Default 15 dB, 0 = no ducking, at most 40.")]
        [Category("9b Speech output")]
        public double SpeechDuckDb { get; set; } = 15;
    }

    /// <summary>Wraps boolean properties as <see cref="CheckProperty"/>, PasswordProperty as eye <see cref="SecretProperty"/>.</summary>
    private sealed class ModelDescriptionProvider : TypeDescriptionProvider
    {
        /// <summary>
        /// Parents this provider on the default provider for object, not for Model, because Model's
        /// own provider would lead back here. base.GetTypeDescriptor then returns the plain
        /// reflected descriptor, which ModelDescriptor wraps.
        /// </summary>
        public ModelDescriptionProvider() : base(TypeDescriptor.GetProvider(typeof(object))) { }
        /// <summary>
        /// instance is null when the grid asks about the type alone, and ModelDescriptor then
        /// passes the properties through unwrapped.
        /// </summary>
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance)
            => new ModelDescriptor(base.GetTypeDescriptor(objectType, instance)!, instance as Model);
    }
    private sealed class ModelDescriptor : CustomTypeDescriptor
    {
        private readonly Model? _m;
        public ModelDescriptor(ICustomTypeDescriptor parent, Model? m) : base(parent) { _m = m; }
        /// <summary>
        /// Both overloads go through Wrap, so attribute-filtered queries get the same wrapping and
        /// filtering.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties() => Wrap(base.GetProperties());
        public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes) => Wrap(base.GetProperties(attributes));
        private PropertyDescriptorCollection Wrap(PropertyDescriptorCollection pdc)
        {
            // Without an instance there is no filter, label function or secret state to consult.
            if (_m == null) return pdc;
            var list = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor p in pdc)
            {
                // The filter judges only browsable properties, so non-browsable helpers such as
                // Filter itself are never passed to it and stay in the collection.
                if (_m.Filter != null && p.IsBrowsable && !_m.Filter(p.Category ?? "", p.Name)) continue;
                // DXpedition only where split operation is available.
                if (!Features.SplitDx && p.Category == "9 DXpedition") continue;
                // No lock rule is assigned at this point, so checkbox rows get a rule that never
                // locks, and other rows stay unwrapped unless they need a label.
                Func<bool>? lockRule = null;
                // label is the category display text when CategoryDisplay returns non-empty text
                // that differs from the category; otherwise it is null and the category stays as
                // declared. Example: '6 Display' mapped to itself gives null.
                string? label = (p.IsBrowsable && _m.CategoryDisplay?.Invoke(p.Category ?? "") is { Length: > 0 } d && d != p.Category) ? d : null;
                // Checks run in this order: eye secrets, then bools, then everything else, which
                // is passed through as is when there is nothing to change.
                if (Array.IndexOf(Model.EyeSecrets, p.Name) >= 0) list.Add(new SecretProperty(p, _m, label));
                else if (p.PropertyType == typeof(bool)) list.Add(new CheckProperty(p, lockRule ?? (() => false), label));  // v0.9.9.2: box replaced with image checkbox
                else list.Add(lockRule == null && label == null ? p : new LockedProperty(p, lockRule ?? (() => false), label));
            }
            return new PropertyDescriptorCollection(list.ToArray());
        }
    }

    /// <summary>Property whose field becomes read-only when a rule is active.</summary>
    private sealed class LockedProperty : PropertyDescriptor
    {
        private readonly PropertyDescriptor _p;
        private readonly Func<bool> _locked;
        private readonly string? _cat;
        /// <summary>
        /// base(p) copies p's name and attributes. The overrides forward values, converter and
        /// editor to p, so only the category text and read-only state differ.
        /// </summary>
        public LockedProperty(PropertyDescriptor p, Func<bool> locked, string? category = null) : base(p) { _p = p; _locked = locked; _cat = category; }
        public override string? Category => _cat ?? _p.Category;  // category display text
        /// <summary>
        /// Read-only when the wrapped property is, or while the rule returns true; the rule is
        /// evaluated on each query.
        /// </summary>
        public override bool IsReadOnly => _p.IsReadOnly || _locked();
        public override Type ComponentType => _p.ComponentType;
        public override Type PropertyType => _p.PropertyType;
        /// <summary>
        /// Reset is disabled in this wrapper and the other two: CanResetValue returns false and
        /// ResetValue does nothing, so the grid's Reset command leaves the value alone.
        /// </summary>
        public override bool CanResetValue(object component) => false;
        public override object? GetValue(object component) => _p.GetValue(component);
        public override void ResetValue(object component) { }
        /// <summary>
        /// Writes are dropped without notice while the rule locks the row, which also covers
        /// callers that ignore IsReadOnly.
        /// </summary>
        public override void SetValue(object component, object? value) { if (!_locked()) _p.SetValue(component, value); }
        public override bool ShouldSerializeValue(object component) => _p.ShouldSerializeValue(component);
        public override TypeConverter Converter => _p.Converter;
        public override object? GetEditor(Type editorBaseType) => _p.GetEditor(editorBaseType);
    }

    /// <summary>PasswordProperty with eye (v0.9.9.3): plain text when shown, otherwise bullets.</summary>
    internal sealed class SecretProperty : PropertyDescriptor
    {
        private readonly PropertyDescriptor _p;
        private readonly Model _m;
        private readonly string? _cat;
        public SecretProperty(PropertyDescriptor p, Model m, string? category = null) : base(p) { _p = p; _m = m; _cat = category; }
        public override string? Category => _cat ?? _p.Category;   // category display text
        public override bool IsReadOnly => _p.IsReadOnly;
        public override Type ComponentType => _p.ComponentType;
        public override Type PropertyType => _p.PropertyType;
        public override bool CanResetValue(object component) => false;
        public override object? GetValue(object component) => _p.GetValue(component);
        public override void ResetValue(object component) { }
        public override void SetValue(object component, object? value) => _p.SetValue(component, value);
        public override bool ShouldSerializeValue(object component) => _p.ShouldSerializeValue(component);
        public override TypeConverter Converter => _p.Converter;
        /// <summary>
        /// Rebuilt on every query. FromExisting replaces any PasswordPropertyText attribute with No
        /// when the name is in ShownSecrets and Yes otherwise, which switches the grid between
        /// plaintext and bullets once it re-reads the descriptors.
        /// </summary>
        public override AttributeCollection Attributes => AttributeCollection.FromExisting(_p.Attributes,
            _m.ShownSecrets.Contains(_p.Name) ? PasswordPropertyTextAttribute.No : PasswordPropertyTextAttribute.Yes);
        /// <summary>
        /// Returns a new EyeEditor bound to this model and property name for each request; requests
        /// for other editor types get null.
        /// </summary>
        public override object? GetEditor(Type editorBaseType)
            => editorBaseType == typeof(UITypeEditor) ? new EyeEditor(_m, _p.Name) : null;
    }

    /// <summary>The folder picker; Mono's FolderNameEditor throws instead of showing its browser.</summary>
    internal sealed class FolderEditor : System.Windows.Forms.Design.FolderNameEditor
    {
        /// <summary>
        /// Opens the browser at the current value. Cancelling returns the old value, so the
        /// property is left unchanged.
        /// </summary>
        public override object? EditValue(ITypeDescriptorContext? c, IServiceProvider? provider, object? value)
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = value as string ?? "" };
            return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : value;
        }
    }

    /// <summary>
    /// Eye editor: the value stays unchanged, the button only toggles whether the secret is shown.
    /// v0.9.9.15: visible to tests.
    /// </summary>
    internal sealed class EyeEditor : UITypeEditor
    {
        private readonly Model _m;
        private readonly string _name;
        public EyeEditor(Model m, string name) { _m = m; _name = name; }
        private bool Shown => _m.ShownSecrets.Contains(_name);
        /// <summary>
        /// Modal style gives the row a '…' button, and clicking it calls EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? c) => UITypeEditorEditStyle.Modal;
        /// <summary>
        /// Together with PaintValue, this draws the eye glyph in the small box beside the value.
        /// </summary>
        public override bool GetPaintValueSupported(ITypeDescriptorContext? c) => true;
        public override object? EditValue(ITypeDescriptorContext? c, IServiceProvider? provider, object? value)
        {
            // Toggles membership: Remove returns false when the name was absent, and then it is
            // added.
            if (!_m.ShownSecrets.Remove(_name)) _m.ShownSecrets.Add(_name);
            _m.SecretToggled?.Invoke();   // the dialog reassigns the object so the grid redraws
            // Returning the value unchanged means the button never modifies the password itself.
            return value;
        }
        public override void PaintValue(PaintValueEventArgs e) => DrawEye(e.Graphics, e.Bounds, Shown);
        /// <summary>
        /// Eye for the password row (v0.9.9.6): open when the secret is shown,
        /// crossed out in red when hidden.
        /// </summary>
        internal static void DrawEye(Graphics g, Rectangle r, bool open)
        {
            // SmoothingMode is saved here and restored at the end, because the Graphics object
            // belongs to the grid's paint.
            var oldSm = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Example for a 20 × 20 box at the origin: centre (10, 10), eye width 18,
            // control-point height max(4, 12.4) = 12.4, pen width max(1.2, 2) = 2.
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            float w = r.Width - 2, h = Math.Max(4, r.Height * 0.62f);
            using var pen = new Pen(Color.FromArgb(40, 40, 40), Math.Max(1.2f, r.Height / 10f));
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Upper lid: a Bezier from the left to the right corner with both control points h
                // above the centre. A cubic Bezier reaches 3/4 of that offset, so in the example
                // the lid peaks at 10 − 9.3 = 0.7, still inside the box.
                path.AddBezier(cx - w / 2, cy, cx - w / 4, cy - h, cx + w / 4, cy - h, cx + w / 2, cy);
                // The lower lid mirrors the upper one back to the start point, closing the
                // outline.
                path.AddBezier(cx + w / 2, cy, cx + w / 4, cy + h, cx - w / 4, cy + h, cx - w / 2, cy);
                g.DrawPath(pen, path);
            }
            // Pupil radius is h / 3.2, at least 1.5, giving 3.875 in the example.
            float rp = Math.Max(1.5f, h / 3.2f);
            using (var brush = new SolidBrush(Color.FromArgb(40, 40, 40)))
                g.FillEllipse(brush, cx - rp, cy - rp, 2 * rp, 2 * rp);
            // The hidden state adds a red diagonal from bottom-left to top-right, 2.5 px wide for
            // a 20 px box (max(1.4, 20 / 8)).
            if (!open)
            {
                using var slash = new Pen(Color.FromArgb(150, 0, 0), Math.Max(1.4f, r.Height / 8f));
                g.DrawLine(slash, r.Left + 1, r.Bottom - 1, r.Right - 1, r.Top + 1);
            }
            g.SmoothingMode = oldSm;
        }
    }

    /// <summary>
    /// Boolean property shown as a checkbox (see <see cref="CheckEditor"/>) with on/off text.
    /// </summary>
    internal sealed class CheckProperty : PropertyDescriptor
    {
        private readonly PropertyDescriptor _p;
        private readonly Func<bool> _locked;
        private readonly string? _cat;
        public CheckProperty(PropertyDescriptor p, Func<bool> locked, string? category = null) : base(p) { _p = p; _locked = locked; _cat = category; }
        public override string? Category => _cat ?? _p.Category;   // category display text
        public bool Locked => _locked();
        public override bool IsReadOnly => _p.IsReadOnly || _locked();
        public override Type ComponentType => _p.ComponentType;
        public override Type PropertyType => _p.PropertyType;
        public override bool CanResetValue(object component) => false;
        public override object? GetValue(object component) => _p.GetValue(component);
        public override void ResetValue(object component) { }
        public override void SetValue(object component, object? value) { if (!_locked()) _p.SetValue(component, value); }
        public override bool ShouldSerializeValue(object component) => _p.ShouldSerializeValue(component);
        /// <summary>
        /// All boolean rows share the on/off converter and painted-checkbox editor singletons,
        /// since both are stateless.
        /// </summary>
        public override TypeConverter Converter => CheckConverter.Instance;
        public override object? GetEditor(Type editorBaseType)
            => editorBaseType == typeof(UITypeEditor) ? CheckEditor.Instance : null;
        /// <summary>
        /// Reads the raw value from the wrapped descriptor and writes its negation. It returns
        /// false, writing nothing, when the row is read-only or its value isn't a bool.
        /// </summary>
        public bool Toggle(object component)
        {
            if (IsReadOnly || _p.GetValue(component) is not bool b) return false;
            // Writes through the inner descriptor directly; the IsReadOnly check just above has
            // already covered the lock.
            _p.SetValue(component, !b);
            return true;
        }
    }

    /// <summary>On/Off replaces True/False as a boolean value descriptor.</summary>
    internal sealed class CheckConverter : BooleanConverter
    {
        public static readonly CheckConverter Instance = new();
        /// <summary>
        /// No dropdown: BooleanConverter would otherwise offer True/False, so the row relies on
        /// clicking, Space or typed words.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => false;
        /// <summary>
        /// Only bool-to-string conversion changes; other conversions go to BooleanConverter.
        /// </summary>
        public override object? ConvertTo(ITypeDescriptorContext? c, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is bool b ? (b ? "on" : "off") : base.ConvertTo(c, culture, value, destinationType);
        /// <summary>
        /// Typed text is trimmed, lower-cased and matched against two fixed word lists, and an
        /// empty string counts as off. Text in neither list, and non-string input, go to
        /// BooleanConverter, which accepts 'True'/'False' and rejects the rest.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? c, CultureInfo? culture, object? value)
            => value is string s && s.Trim().ToLowerInvariant() is var t
            && (t is "on" or "ja" or "an" or "yes" or "ein" or "true" or "wahr" or "1" or "x") ? true
            : value is string s2 && s2.Trim().ToLowerInvariant() is "off" or "aus" or "no" or "nein" or "0" or "false" or "falsch" or "" ? false
            : base.ConvertFrom(c, culture, value);
    }

    /// <summary>Checkbox as image: checked ✓ in black.</summary>
    internal sealed class CheckEditor : UITypeEditor
    {
        public static readonly CheckEditor Instance = new();
        /// <summary>
        /// Style None: no button or dropdown; this editor only paints.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? c) => UITypeEditorEditStyle.None;
        public override bool GetPaintValueSupported(ITypeDescriptorContext? c) => true;
        public override void PaintValue(PaintValueEventArgs e)
        {
            var r = e.Bounds;                  // inset by 1 px so no black edge on the grid
            r.Width -= 1; r.Height -= 1;
            // Paints a flat box, checked or unchecked according to the bool; a null or non-bool
            // value paints unchecked.
            ControlPaint.DrawCheckBox(e.Graphics, r,
                (e.Value is bool b && b ? ButtonState.Checked : ButtonState.Normal) | ButtonState.Flat);
        }
    }

    /// <summary>Keep/automatic field: placeholder text appears as standard value in the combo box.</summary>
    private sealed class KeyGapConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Not exclusive, so typed numbers are accepted besides the offered ones.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => false;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(StoredUi.ShowAll(new[] { VoiceAuto, "300", "400", "500" }));   // stored, shown neutrally
    }

    /// <summary>Voice: automatic or one of the installed Windows voices; free text allowed.</summary>
    private sealed class VoiceConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => false;
        /// <summary>
        /// The first entry is the displayed form of 'automatic', followed by every installed voice
        /// name from SpeechOutput.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(new[] { StoredUi.Show(VoiceAuto) }.Concat(SpeechOutput.InstalledVoices()).ToArray());
        /// <summary>
        /// Empty or 'automatic' model values display as the automatic entry; other names display
        /// unchanged.
        /// </summary>
        public override object? ConvertTo(ITypeDescriptorContext? c, CultureInfo? culture, object? value, Type dest)
            => dest == typeof(string) && value is string s
                ? (string.IsNullOrWhiteSpace(s) || s == VoiceAuto ? StoredUi.Show(VoiceAuto) : s)
                : base.ConvertTo(c, culture, value, dest);
        /// <summary>
        /// Either the displayed automatic entry, mapped back by StoredUi.Store, or the literal word
        /// in any case becomes VoiceAuto. Anything else is kept trimmed as a voice name.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? c, CultureInfo? culture, object? value)
            => value is string s
                ? (StoredUi.Store(s.Trim()) == VoiceAuto
                    || s.Trim().Equals(VoiceAuto, StringComparison.OrdinalIgnoreCase) ? VoiceAuto : s.Trim())
                : base.ConvertFrom(c, culture, value);
    }

    /// <summary>Lookup service: the services of the call lookup, shown in UI wording.</summary>
    private sealed class LookupConverter : StoredConverter
    {
        /// <summary>
        /// Stored values come straight from CallLookupFactory.Services; ModelFrom maps a stored
        /// service not in that list to 'Off'.
        /// </summary>
        protected override string[] Stored => DaldeLia.Core.Lookup.CallLookupFactory.Services;
    }

    /// <summary>Callsign database: QRZ.com or HamQTH (ASCII values, no storage conversion).</summary>
    private sealed class DatabaseConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Exclusive: only these two, matching ApplyModel's test for 'HamQTH' against everything
        /// else.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(new[] { "QRZ.com", "HamQTH" });
    }

    /// <summary>
    /// Selection list for the property grid: values are stored in English while the combo box
    /// shows the UI wording (<see cref="StoredUi"/>).
    /// </summary>
    private abstract class StoredConverter : StringConverter
    {
        /// <summary>
        /// Each subclass supplies the stored values. The grid lists them through StoredUi.ShowAll
        /// and converts an edited entry back with StoredUi.Store.
        /// </summary>
        protected abstract string[] Stored { get; }
        /// <summary>
        /// Exclusive by default (pick from the list only); the numeric fields override this to
        /// allow typing.
        /// </summary>
        protected virtual bool Exclusive => true;
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => Exclusive;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(StoredUi.ShowAll(Stored));
        /// <summary>
        /// Only string-to-string conversion is mapped: Show turns a stored value into its shown
        /// text.
        /// </summary>
        public override object? ConvertTo(ITypeDescriptorContext? c, CultureInfo? culture, object? value, Type dest)
            => dest == typeof(string) && value is string s ? StoredUi.Show(s) : base.ConvertTo(c, culture, value, dest);
        /// <summary>
        /// Store maps shown text back to the stored value before it reaches the model property.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? c, CultureInfo? culture, object? value)
            => value is string s ? StoredUi.Store(s) : base.ConvertFrom(c, culture, value);
    }

    private sealed class BackendConverter : StoredConverter    // v0.9.9.14: English values stored, shown in UI wording
    {
        /// <summary>
        /// The array is built on each access, so the feature switch is read whenever the grid asks;
        /// with ParagonDirect on, a fourth backend value is offered.
        /// </summary>
        protected override string[] Stored => Features.ParagonDirect
            ? new[] { "None", "rigctld", "DXLab", "Paragon" }   // direct bridge backend
            : new[] { "None", "rigctld", "DXLab" };
    }

    private sealed class DisplayConverter : StoredConverter
    {
        protected override string[] Stored => new[] { "Traeger", "Bfo" };
    }

    /// <summary>Output device: list of all playback devices in the Windows sound settings.</summary>
    private sealed class OutDeviceConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Exclusive list of playback device names from IqOutput.DeviceNames, read when the grid
        /// asks for the list.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(IqOutput.DeviceNames());
    }

    private sealed class DecoderConverter : StoredConverter
    {
        protected override string[] Stored => new[] { "Viterbi", "Classic" };
    }

    /// <summary>
    /// v0.9.9.1: band plan region for the CW decoders; stored as the region name
    /// (<see cref="DaldeLia.Core.Sdr.BandPlan.RegionNames"/>).
    /// </summary>
    private sealed class RegionConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Lists RegionNames at indices 1, 2 and 3 and then 0, so the entry at index 0 comes last.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(new[] { BandPlan.RegionNames[1], BandPlan.RegionNames[2],
                           BandPlan.RegionNames[3], BandPlan.RegionNames[0] });
    }

    private sealed class ModeConverter : StoredConverter
    {
        protected override string[] Stored => new[] { "Unchanged", "CW", "CWR" };
    }

    /// <summary>Poll interval: automatic or fixed ms (values 100 – 10000 stored directly).</summary>
    private sealed class PollConverter : StoredConverter
    {
        /// <summary>
        /// Not exclusive: besides these values, any number can be typed, and PollValue clamps it.
        /// </summary>
        protected override string[] Stored => new[] { VoiceAuto, "400", "600", "1000", "1500", "2000" };
        protected override bool Exclusive => false;
    }

    /// <summary>Mode poll: automatic (old behaviour), only after tuning, else seconds.</summary>
    private sealed class ModePollConverter : StoredConverter
    {
        /// <summary>
        /// 'only after tuning' matches what ModePollText produces for -1, so the stored setting
        /// shows as this entry.
        /// </summary>
        protected override string[] Stored => new[] { VoiceAuto, "only after tuning", "2", "10", "30" };
        protected override bool Exclusive => false;
    }

    /// <summary>Frequency poll only: automatic (radio preset) or hard on/off.</summary>
    private sealed class FreqOnlyConverter : StoredConverter
    {
        /// <summary>
        /// Exclusive: only these three, matching the 'on'/'off'/else test in ApplyModel.
        /// </summary>
        protected override string[] Stored => new[] { VoiceAuto, "on", "off" };
    }

    /// <summary>Minimum gap: automatic, none, or fixed milliseconds (e.g. 300/500).</summary>
    private sealed class GapConverter : StoredConverter
    {
        /// <summary>
        /// 'none' is what GapText shows for -1; typed milliseconds are allowed as well.
        /// </summary>
        protected override string[] Stored => new[] { VoiceAuto, "none", "300", "500" };
        protected override bool Exclusive => false;
    }

    /// <summary>rigctld parameter as combobox: automatic, fixed value, or default (Hamlib).</summary>
    private sealed class HamlibConfConverter : StoredConverter
    {
        /// <summary>
        /// A typed value is allowed besides 'automatic' and 'Default'.
        /// </summary>
        protected override string[] Stored => new[] { VoiceAuto, "Default" };
        protected override bool Exclusive => false;
    }

    private sealed class StopBitsConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Exclusive list from CatTiming.StopBitsValues; the model field defaults to 'Default'.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(CatTiming.StopBitsValues);
    }

    private sealed class HandshakeConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Exclusive list from CatTiming.HandshakeValues, with null reverting to 'Default' on
        /// apply.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(CatTiming.HandshakeValues);
    }

    private sealed class LineConverter : StringConverter   // DTR/RTS
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? c) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? c) => true;
        /// <summary>
        /// Exclusive list from CatTiming.LineValues, used for both DTR and RTS.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c) => new(CatTiming.LineValues);
    }
}
