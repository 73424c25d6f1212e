/*
 * Runs the propagation form's title strip, tile actions, status notes, busy indicator, forecast
 * refresh, view commands, mini meter mode and power slider. PaintTitle picks the longest title and
 * legend that fit the strip. Tile actions set a short flash and may post a note that temporarily
 * replaces the first status line. A single UI timer expires flashes, notes and the no-RBN hint,
 * times out a stuck refresh and animates the busy bar. StartUiTick restarts the timer whenever
 * work is pending, and UiTick stops it once nothing is busy. Members prefixed Test read private
 * state or call private handlers directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DaldeLia.Core;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Prop;

namespace DaldeLia.App;

sealed partial class PropForm
{
    /// <summary>
    /// Builds title candidates from longest to shortest and tries each at legend levels 0 (long
    /// labels), 1 (short labels) and 2 (short labels, spot symbols only, no quality swatches). The
    /// first candidate whose text plus legend fits the strip width wins. If none fits, the last
    /// text is used at level 1.
    /// </summary>
    void PaintTitle(object? sender, PaintEventArgs e)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        Graphics g = e.Graphics;
        StudioBar.Fill(g, _titleStrip.ClientRectangle);
        int width = _titleStrip.ClientSize.Width, height = _titleStrip.ClientSize.Height;
        Color color = StudioBar.Text;
        string head = PropZb.BandName(Math.Max(0, _band.SelectedIndex)) + " " + (_lp.Checked ? "LP" : "SP")
                      + (_callRbn is { } rbn ? " · RBN " + rbn.Item1 : _rbnOn ? " · RBN" : "");
        string banner = _callRbn is { } spot ? " – " + BannerText(spot.Item1) : "";
        string note = _callRbn.HasValue ? "" : _rbnOn ? PropNote.Rbn(_own) : PropNote.Zb(_own);
        NoteText = note;
        // Dims the night swatch to 197/255 of its base, so (236, 230, 210) becomes (182, 177,
        // 162).
        double night = 197 / 255.0;
        (Color Fill, string Long, string Short)[] items =
        [
            (Color.FromArgb(30, 158, 58), "≥ 70 %", "≥70"),
            (Color.FromArgb(224, 160, 0), "30–70 %", "30–70"),
            (Color.FromArgb((int)(236 * night), (int)(230 * night), (int)(210 * night)), "Night", "Night"),
        ];
        List<(Sym Symbol, string Long, string Short)> sym = SpotLegendItems();
        // Swatch side follows the font height but is never smaller than S(10).
        int box = Math.Max(S(10), Font.Height - S(5));
        int gap = S(4);
        int sep = S(10);
        int symW = S(12);

        // Variants run from longest to shortest. With a banner, only the first three carry it and
        // the last two drop it.
        string[] variants = banner.Length > 0
            ? new[] { "ITU-R P.533 reliability (BCR) " + head + banner, "P.533 BCR " + head + banner, head + banner, "P.533 BCR " + head, head }
            : new[] { "ITU-R P.533 reliability (BCR) " + head, "P.533 BCR " + head, head };
        List<string> texts = new();
        foreach (string v in variants)
            texts.Add(note.Length > 0 ? note + " · " + v : v);
        // When a note exists, the bare note is the shortest fallback.
        if (note.Length > 0) texts.Add(note);

        string title = texts[texts.Count - 1];
        int level = 1;
        List<(string Text, int Level)> tries = new();
        // Right after the third banner-carrying text, all three are retried at level 2. With a
        // note the order is (t0,0),(t0,1),(t1,0),(t1,1),(t2,0),(t2,1),(t0,2),(t1,2),(t2,2),(t3,0)…
        // So dropping the quality swatches is preferred over losing the banner.
        int withBanner = banner.Length > 0 ? 3 : 0;
        for (int i = 0; i < texts.Count; i++)
        {
            tries.Add((texts[i], 0));
            tries.Add((texts[i], 1));
            if (i == withBanner - 1)
                for (int j = 0; j < withBanner; j++)
                    tries.Add((texts[j], 2));
        }
        foreach ((string candidate, int candidateLevel) in tries)
        {
            // S(16) reserves the left text inset plus a margin between title and legend.
            if (TextW(candidate) + S(16) + LegendW(candidateLevel) <= width)
            {
                title = candidate;
                level = candidateLevel;
                break;
            }
        }
        bool compact = level > 0;
        TitleText = title;
        TextRenderer.DrawText(g, title, Font, new Rectangle(S(6), 0, width, height), color, flags);

        // Right-aligns the legend but never lets it start before the title ends. The added sep
        // offsets the trailing gap that LegendW counts after the last item.
        int x = Math.Max(S(6) + TextW(title) + S(10), width - LegendW(level) + sep - S(6));
        SmoothingMode oldMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        List<string> shown = new();
        foreach ((Sym symbol, string longText, string shortText) in sym)
        {
            DrawSym(g, symbol, x + symW / 2f, height / 2f);
            string label = compact ? shortText : longText;
            int labelW = TextW(label);
            TextRenderer.DrawText(g, label, Font, new Rectangle(x + symW + gap, 0, labelW + 2, height), color, flags);
            x += symW + gap + labelW + sep;
            shown.Add(label);
        }
        g.SmoothingMode = oldMode;
        // The divider sits in the middle of the previous item's trailing gap. It is drawn only
        // when quality swatches follow, which is not the case at level 2.
        if (level < 2)
        {
            using (Pen pen = new Pen(Color.FromArgb(176, 176, 176)))
                g.DrawLine(pen, x - sep / 2 + S(2), S(4), x - sep / 2 + S(2), height - S(4));
            x += S(8);
        }
        foreach ((Color fill, string longText, string shortText) in level < 2 ? items : Array.Empty<(Color, string, string)>())
        {
            int top = (height - box) / 2;
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillRectangle(brush, x, top, box, box);
            g.DrawRectangle(Pens.Gray, x, top, box, box);
            string label = compact ? shortText : longText;
            int labelW = TextW(label);
            TextRenderer.DrawText(g, label, Font, new Rectangle(x + box + gap, 0, labelW + 2, height), color, flags);
            x += box + gap + labelW + sep;
            shown.Add(label);
        }
        // Records the labels actually drawn, in order.
        TitleLegendText = string.Join(" | ", shown);

        int TextW(string text) => TextRenderer.MeasureText(g, text, Font, Size.Empty, flags).Width;

        // Must mirror the spacing of both drawing loops exactly, or the fit test above picks the
        // wrong candidate.
        int LegendW(int lv)
        {
            bool small = lv > 0;
            int total = 0;
            foreach ((_, string wide, string narrow) in sym)
                total += symW + gap + TextW(small ? narrow : wide) + sep;
            if (lv < 2)
            {
                total += S(8);
                foreach ((_, string wide, string narrow) in items)
                    total += box + gap + TextW(small ? narrow : wide) + sep;
            }
            return total;
        }
    }

    /// <summary>
    /// The RBN view shows SNR triangles. Otherwise circles are shown for heard and CQ stations,
    /// plus a square only once RTTY has been seen.
    /// </summary>
    List<(Sym Symbol, string Long, string Short)> SpotLegendItems()
    {
        List<(Sym Symbol, string Long, string Short)> list = new();
        if (RbnShown)
        {
            list.Add((Sym.Tri20, "≥ 20 dB", "≥20"));
            list.Add((Sym.Tri10, "10–19 dB", "10–19"));
            list.Add((Sym.Tri0, "< 10 dB", "<10"));
        }
        else
        {
            list.Add((Sym.Circle, "heard", "heard"));
            list.Add((Sym.CqCircle, "calls CQ", "CQ"));
            if (_seen.Rtty)
                list.Add((Sym.Square, "RTTY", "RTTY"));
        }
        return list;
    }

    internal string NoteText { get; private set; } = "";

    internal string TitleLegendText { get; private set; } = "";

    /// <summary>
    /// When set and returning a positive-size rectangle, MiniRect uses it as the mini-mode bounds.
    /// </summary>
    public Func<Rectangle>? MiniSlot { get; set; }

    /// <summary>
    /// The dictionary keeps only the latest action per key. The click handler looks the action up
    /// at run time.
    /// </summary>
    void OnTileLeft(string key, Func<string?> act)
    {
        _leftActions[key] = act;
        _pt[key].LeftClick += () => RunTileAction(key);
    }

    /// <summary>
    /// The action returns note text or null. An exception becomes an "Error:" note and is logged
    /// instead of propagating. IsDisposed is checked again because the action may close the form.
    /// Update forces an immediate repaint so the 350 ms flash shows before the next tick, and the
    /// timer is started so the flash expires.
    /// </summary>
    void RunTileAction(string key)
    {
        if (!_leftActions.TryGetValue(key, out Func<string?>? act) || IsDisposed) return;
        _flashUntil[key] = DateTime.UtcNow.AddMilliseconds(350);
        string? result = null;
        try
        {
            result = act();
        }
        catch (Exception ex)
        {
            result = "Error: " + ex.Message;
            ZbLog.Ignored("PropForm.Knopf." + key, ex);
        }
        if (IsDisposed) return;
        if (result != null) ShowNote(result);
        SyncPropTiles();
        if (_pt.TryGetValue(key, out PanelTile? tile) && tile.Visible) tile.Update();
        if (_map.Visible)
        {
            _map.Invalidate();
            _map.Update();
        }
        StartUiTick();
    }

    /// <summary>
    /// Notes last 5 seconds. NoteCount counts every call, including repeated texts.
    /// </summary>
    void ShowNote(string text)
    {
        _note = text;
        _noteUntil = DateTime.UtcNow.AddMilliseconds(5000);
        NoteCount++;
        _status.Invalidate();
        StartUiTick();
    }

    /// <summary>
    /// The note replaces the first line of a clone, so _statusLines itself stays unchanged. With no
    /// status lines the note is returned alone.
    /// </summary>
    string[] StatusLinesView()
    {
        if (_note == null) return _statusLines;
        string[] lines = (string[])_statusLines.Clone();
        if (lines.Length == 0) return new[] { _note };
        lines[0] = _note;
        return lines;
    }

    void StartUiTick()
    {
        if (!_uiTick.Enabled && !IsDisposed) _uiTick.Start();
    }

    /// <summary>
    /// Each pass clears expired state and sets busy when anything still needs future ticks.
    /// </summary>
    void UiTick()
    {
        if (IsDisposed)
        {
            _uiTick.Stop();
            return;
        }
        DateTime now = DateTime.UtcNow;
        bool busy = false;
        if (_flashUntil.Count > 0)
        {
            // The expired keys are copied with ToList before removal, so the dictionary is not
            // modified while it is being enumerated.
            foreach (string key in _flashUntil.Where(p => p.Value <= now).Select(p => p.Key).ToList())
                _flashUntil.Remove(key);
            SyncPropTiles();
            busy |= _flashUntil.Count > 0;
        }
        if (_note != null)
        {
            if (now >= _noteUntil)
            {
                _note = null;
                _status.Invalidate();
            }
            else
                busy = true;
        }
        if (_refreshBusy)
        {
            double secs = (now - _refreshAt).TotalSeconds;
            // The refresh ends without a note after 20 s if no activity was ever reported, or
            // after 600 s in any case.
            if (!_refreshSaw && secs > 20 || secs > 600) EndRefresh(null);
        }
        // While busy, only the busy box is invalidated and the animation phase advances. Once
        // idle, a full invalidate erases the last painted bar.
        if (MapBusy || _refreshBusy)
        {
            busy = true;
            _busyPhase++;
            if (_map.Visible) _map.Invalidate(BusyRect());
        }
        else if (_busyPainted)
        {
            _busyPainted = false;
            _map.Invalidate();
        }
        TickNoRbnHint(now, ref busy);
        // The timer stops when nothing is pending; StartUiTick restarts it.
        if (!busy) _uiTick.Stop();
    }

    /// <summary>
    /// Returns false when no band is selected or the map is under 20 px in either direction. With a
    /// cached image matching band, path, projection and size, the map is busy only while that image
    /// lacks its grid and the status has a home grid. Any mismatch means a redraw is pending.
    /// </summary>
    internal bool MapBusy
    {
        get
        {
            PropMapImage? img = _img;
            if (_band.SelectedIndex < 0 || _map.ClientSize.Width < 20 || _map.ClientSize.Height < 20) return false;
            if (img != null && img.Band == _band.SelectedIndex && img.Lp == _lp.Checked && img.Azi == _azi
                && img.W == _map.ClientSize.Width && img.H == _map.ClientSize.Height)
                return !img.HasGrid && _st is { HasQth: true };
            return true;
        }
    }

    internal bool RefreshBusy => _refreshBusy;

    /// <summary>
    /// A null status passes the grid check, because the pattern requires a non-null status. The
    /// start time feeds the timeout in UiTick.
    /// </summary>
    string ReloadForecast()
    {
        if (_refreshBusy) return "UPDATE: the update is already running.";
        if (_st is { HasQth: false })
            return "UPDATE not possible: no valid home grid (Settings → Display → Home grid).";
        _ctl.RefreshFromInternet();
        _refreshBusy = true;
        _refreshSaw = false;
        _refreshAt = DateTime.UtcNow;
        return "UPDATE: reloading prediction data …";
    }

    /// <summary>
    /// Safe to call repeatedly: only the first call after a refresh starts does anything.
    /// </summary>
    void EndRefresh(string? note)
    {
        if (!_refreshBusy) return;
        _refreshBusy = false;
        if (note != null) ShowNote(note);
        if (!IsDisposed) _map.Invalidate();
    }

    /// <summary>
    /// Refresh state: it ends only after some activity was reported and has then cleared. The
    /// timeout in UiTick covers the case where no activity is ever reported.
    /// </summary>
    void TrackRefresh(PropStatus st)
    {
        // The timer is started for any activity or pending map, even with no refresh running, so
        // the busy bar animates.
        if (st.Activity.Length > 0 || MapBusy) StartUiTick();
        if (!_refreshBusy) return;
        if (!st.HasQth)
        {
            EndRefresh("UPDATE aborted: no valid home grid.");
            return;
        }
        if (st.Activity.Length > 0)
        {
            _refreshSaw = true;
            return;
        }
        // Activity was seen earlier and has now cleared, so the refresh is done and reports either
        // the error or success.
        if (_refreshSaw)
            EndRefresh(st.Error != null ? "UPDATE: " + st.Error : "UPDATE: forecast is up to date.");
    }

    /// <summary>
    /// Reads two integers from Frac's first two groups as done and total. For example, 3 and 12
    /// give 0.25, and 15 and 12 clamp to 1. Null, empty, no match, a parse failure or a total of
    /// zero or less all give NaN.
    /// </summary>
    internal static double ActivityFraction(string? activity)
    {
        if (string.IsNullOrEmpty(activity)) return double.NaN;
        System.Text.RegularExpressions.Match m = Frac.Match(activity);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int a)
                       || !int.TryParse(m.Groups[2].Value, out int n) || n <= 0) return double.NaN;
        return Math.Clamp((double)a / n, 0, 1);
    }

    internal Rectangle BusyRect()
    {
        // The box width is the map width minus S(16), kept between S(60) and S(230). The box sits
        // S(8) from the top-right corner.
        int w = Math.Min(S(230), Math.Max(S(60), _map.ClientSize.Width - S(16)));
        int h = Font.Height + S(16);
        return new Rectangle(_map.ClientSize.Width - w - S(8), S(8), w, h);
    }

    internal string BusyText => _refreshBusy ? "Updating forecast …" : "Drawing map …";

    internal Rectangle LastBusyBar { get; private set; }

    void PaintBusy(Graphics g)
    {
        // No bar in mini mode or when idle. LastBusyBar is cleared so it never reports a stale
        // rectangle.
        if (_mini || !MapBusy && !_refreshBusy)
        {
            LastBusyBar = Rectangle.Empty;
            return;
        }
        // Tells UiTick that a full map invalidate is needed once work ends.
        _busyPainted = true;
        Rectangle rc = BusyRect();
        using (SolidBrush back = new SolidBrush(Color.FromArgb(235, StudioBar.Bar)))
            g.FillRectangle(back, rc);
        using (Pen frame = new Pen(StudioBar.Sub))
            g.DrawRectangle(frame, rc);
        TextRenderer.DrawText(g, BusyText, Font,
            new Rectangle(rc.X + S(6), rc.Y + S(3), rc.Width - S(12), Font.Height), StudioBar.Foot,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        Rectangle bar = new Rectangle(rc.X + S(6), rc.Bottom - S(9), rc.Width - S(12), S(5));
        LastBusyBar = bar;
        using (SolidBrush track = new SolidBrush(Color.FromArgb(48, 72, 76)))
            g.FillRectangle(track, bar);
        // A known positive fraction draws a determinate fill of at least S(4). Otherwise a sliding
        // run is drawn.
        double frac = ActivityFraction(_st?.Activity);
        using SolidBrush fill = new SolidBrush(Color.FromArgb(124, 200, 140));
        if (!double.IsNaN(frac) && frac > 0)
            g.FillRectangle(fill, bar.X, bar.Y, Math.Max(S(4), (int)(bar.Width * frac)), bar.Height);
        else
        {
            // The run moves S(6) per tick from fully left of the bar to fully right, then wraps,
            // clipped to the bar. At S=1 with a 200 px bar: runW is 50 and span is 250, so phase
            // 10 gives left = bar.X + 10.
            int runW = Math.Max(S(12), bar.Width / 4);
            int span = bar.Width + runW;
            int left = bar.X - runW + _busyPhase * S(6) % span;
            Rectangle run = Rectangle.Intersect(bar, new Rectangle(left, bar.Y, runW, bar.Height));
            if (run.Width > 0) g.FillRectangle(fill, run);
        }
        // Keeps the timer running so the animation continues.
        StartUiTick();
    }

    /// <summary>
    /// Null means the path switched and no note is needed.
    /// </summary>
    string? SelectPath(bool lp)
    {
        if (lp ? _lp.Checked : _sp.Checked)
            return lp ? "LP: long path is already selected." : "SP: short path is already selected.";
        if (lp) _lp.Checked = true;
        else _sp.Checked = true;
        return null;
    }

    string? ShowAzimuthal()
    {
        if (_azi) return "AZIMUTHAL: the azimuthal map is already shown – WORLD switches back to the world map.";
        _azi = true;
        ProjText();
        ResetZoom();
        AutoFit(true);
        RequestMap();
        return null;
    }

    /// <summary>
    /// Switching auto off also resets zoom and redraws. Switching it on leaves that to SetAuto.
    /// </summary>
    string? ToggleAuto()
    {
        if (_auto)
        {
            SetAuto(false);
            ResetZoom();
            RequestMap();
            return null;
        }
        SetAuto(true);
        return null;
    }

    string? ShowWorld()
    {
        CloseHours();
        ClearTarget();
        // Computed before any state changes, so the note appears only when the view was already
        // the plain world map. The reset still runs in that case.
        bool already = !_azi && _z == 1 && _mx == 0 && _my == 0 && !_auto;
        if (_azi)
        {
            _azi = false;
            ProjText();
        }
        SetAuto(false);
        ResetZoom();
        RequestMap();
        return already ? "WORLD: the whole world map is already shown." : null;
    }

    /// <summary>
    /// Allowed in the RBN view or while the lookup is shown.
    /// </summary>
    string ClearSpotsTile()
    {
        if (!_viewRbn.Checked && !LookupShown) return "SPOTS CLEAR works only in the RBN view (select RBN first).";
        ClearRbnSpots();
        return "RBN spots cleared.";
    }

    /// <summary>
    /// An unchanged value after step() means a limit stopped it. The sign of d chooses the maximum
    /// or minimum message, so d = 0 reports the minimum. The limit is formatted with "0.#", so 100
    /// prints as "100".
    /// </summary>
    string? StepWithNote(NumericUpDown n, decimal d, Action step, string what, string unit)
    {
        decimal before = n.Value;
        step();
        if (n.Value != before) return null;
        return d > 0
            ? $"{what}: maximum {n.Maximum.ToString("0.#", EnUs)} {unit} reached."
            : $"{what}: minimum {n.Minimum.ToString("0.#", EnUs)} {unit} reached.";
    }

    /// <summary>
    /// Without a slot, the size is S(242) wide with a 560:300 aspect, so 242 × 300 / 560 ≈ 130 px
    /// high at S=1. It is anchored to the bottom-left of the owner's client area in screen
    /// coordinates, or of this form.
    /// </summary>
    internal Rectangle MiniRect()
    {
        if (MiniSlot?.Invoke() is { Width: > 0, Height: > 0 } slot) return slot;
        int w = S(242);
        int h = (int)Math.Round(w * 300.0 / 560.0);
        if (Owner is { } owner)
        {
            Rectangle r = owner.RectangleToScreen(owner.ClientRectangle);
            return new Rectangle(r.Left, r.Bottom - h, w, h);
        }
        return new Rectangle(Left, Bottom - h, w, h);
    }

    /// <summary>
    /// Toggles: a second call restores. The window is set to Normal first so the saved bounds are
    /// the normal bounds. The border, minimum size and whether the hours window is open are saved
    /// before anything is changed.
    /// </summary>
    void MinimizeToMeter()
    {
        if (_mini)
        {
            RestoreFromMini(true);
            return;
        }
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        _savedBounds = Bounds;
        _miniSavedBorder = FormBorderStyle;
        _miniSavedMin = MinimumSize;
        _hoursKept = _hoursForm is { IsDisposed: false };
        _mini = true;
        _flashUntil.Clear();
        _note = null;
        _bar.Visible = _titleStrip.Visible = _status.Visible = false;
        MinimumSize = Size.Empty;
        FormBorderStyle = FormBorderStyle.None;
        Padding = Padding.Empty;
        Bounds = MiniRect();
        _map.Visible = true;
        _map.Dock = DockStyle.Fill;
        _map.Hover = null;
        SetMapTip("");
        ResetZoom();
        RequestMap();
    }

    /// <summary>
    /// With saving false, the current bounds are kept. The hours window is reopened only if it was
    /// open at minimize time and has since closed.
    /// </summary>
    void RestoreFromMini(bool saving = true)
    {
        if (!_mini) return;
        _mini = false;
        FormBorderStyle = _miniSavedBorder;
        MinimumSize = _miniSavedMin;
        _bar.Visible = _titleStrip.Visible = _status.Visible = true;
        if (saving && !_savedBounds.IsEmpty) Bounds = _savedBounds;
        LayoutPropBar();
        ResetZoom();
        AutoFit(true);
        RequestMap();
        _status.Invalidate();
        if (_hoursKept && _hoursForm is not { IsDisposed: false }) OpenHours();
        _hoursKept = false;
    }

    /// <summary>
    /// In mini mode every mouse event is swallowed, and only button-up acts: left restores, right
    /// closes. Close goes through BeginInvoke so it runs after the mouse handler returns.
    /// </summary>
    bool MiniMouse(MouseEventArgs e, bool up)
    {
        if (!_mini) return false;
        if (!up) return true;
        if (e.Button == MouseButtons.Left) RestoreFromMini(true);
        else if (e.Button == MouseButtons.Right) BeginInvoke(new Action(Close));
        return true;
    }

    internal int NoteCount { get; private set; }

    internal string? TestNote => _note;

    internal bool TestFlash(string key) => _flashUntil.ContainsKey(key);

    internal void TestTileLeft(string key) => RunTileAction(key);

    internal IReadOnlyCollection<string> TestLeftKeys => _leftActions.Keys;

    /// <summary>
    /// Sends both down and up, since mini mode acts only on the up event.
    /// </summary>
    internal void TestMiniMouse(MouseButtons b)
    {
        MouseEventArgs e = new MouseEventArgs(b, 1, 5, 5, 0);
        MapMouseDown(_map, e);
        MapMouseUp(_map, e);
    }

    internal bool TestAzi => _azi;

    internal bool TestLp => _lp.Checked;

    internal Size TestMapClient => _map.ClientSize;

    internal Control TestMap => _map;

    internal void TestRefreshStatus(PropStatus st)
    {
        _st = st;
        TrackRefresh(st);
        ShowStatus();
    }

    internal void TestTick() => UiTick();

    internal string[] TestStatusView => StatusLinesView();

    internal void TestSetDest(int idx) => _dest.SelectedIndex = idx;

    internal double TestZoomFactor => _z;

    internal bool PowerSliderOpen => _pwrDrop is { Visible: true };

    /// <summary>
    /// A second call closes the open slider and discards the preview. The 0–200 trackbar position
    /// maps through PropPowerScale, and the label shows the rounded preview.
    /// </summary>
    void OpenPowerSlider()
    {
        if (PowerSliderOpen)
        {
            _pwrDiscard = true;
            _pwrDrop!.Close();
            return;
        }
        _pwrDiscard = false;
        _pwrEscJustClosed = false;
        _pwrPreview = PropPowerScale.Round((double)_pwr.Value);
        Label lab = new Label
        {
            AutoSize = false, Width = 360, Height = 22, TextAlign = ContentAlignment.MiddleCenter,
            Text = PropPowerScale.Format(_pwrPreview), Font = Font
        };
        TrackBar tb = new TrackBar
        {
            Minimum = 0, Maximum = 200, TickStyle = TickStyle.None, AutoSize = false, Width = 360, Height = 32,
            Value = PropPowerScale.ToTrack(_pwrPreview, 200)
        };
        tb.ValueChanged += (_, _) =>
        {
            _pwrPreview = PropPowerScale.Round(PropPowerScale.FromTrack(tb.Value, 200));
            lab.Text = PropPowerScale.Format(_pwrPreview);
        };
        tb.MouseWheel += (_, e) =>
        {
            // Marks the wheel event handled so the trackbar does not also scroll. The preview
            // steps logarithmically and the trackbar position follows.
            if (e is HandledMouseEventArgs he) he.Handled = true;
            _pwrPreview = PropPowerScale.StepLog(_pwrPreview, e.Delta > 0 ? 1 : -1);
            lab.Text = PropPowerScale.Format(_pwrPreview);
            int pos = PropPowerScale.ToTrack(_pwrPreview, 200);
            if (tb.Value != pos) tb.Value = pos;
        };
        Font small = new Font(Font.FontFamily, 8.25f, FontStyle.Regular);
        Label wheel = new Label
        {
            AutoSize = false, Width = 360, Height = 18, TextAlign = ContentAlignment.MiddleLeft,
            Text = PowerWheelHint, Font = small, ForeColor = SystemColors.ControlText
        };
        Label recalc = new Label
        {
            AutoSize = false, Width = 360, Height = 32, TextAlign = ContentAlignment.MiddleLeft,
            Text = PowerRecalcHint, Font = small, ForeColor = SystemColors.GrayText
        };
        TableLayoutPanel panel = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 1, RowCount = 4, Padding = new Padding(8), BackColor = SystemColors.Window
        };
        panel.Controls.Add(lab, 0, 0);
        panel.Controls.Add(tb, 0, 1);
        panel.Controls.Add(wheel, 0, 2);
        panel.Controls.Add(recalc, 0, 3);
        ToolStripDropDown drop = new ToolStripDropDown { Padding = Padding.Empty };
        drop.Items.Add(new ToolStripControlHost(panel) { AutoSize = true });
        // A keyboard close discards the preview and records that the slider closed that way.
        drop.Closing += (_, e) =>
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.Keyboard)
            {
                _pwrDiscard = true;
                _pwrEscJustClosed = true;
            }
        };
        // Any other close reason applies the preview.
        drop.Closed += (_, _) =>
        {
            _pwrDrop = null;
            if (_pwrDiscard) return;
            ApplyUserPower(_pwrPreview);
        };
        _pwrDrop = drop;
        PanelTile tile = _pt["PWR"];
        drop.Show(tile, new Point(0, tile.Height));
    }

    /// <summary>
    /// The power is clamped and rounded, written with _loading raised, and shown. A change over
    /// 1e-9 from the last applied value restarts _powerDelay. Stopping before starting resets its
    /// interval, so a burst of steps leads to one expiry.
    /// </summary>
    void ApplyUserPower(double w)
    {
        w = PropPowerScale.Round(PropPowerScale.Clamp(w));
        _loading = true;
        _pwr.Value = (decimal)w;
        _loading = false;
        SyncPropTiles();
        ShowStatus();
        if (Math.Abs(w - _lastPowerW) < 1e-9) return;
        _lastPowerW = w;
        _powerDelay.Stop();
        _powerDelay.Start();
    }

    void StepPowerLog(int dir) => ApplyUserPower(PropPowerScale.StepLog((double)_pwr.Value, dir));

    /// <summary>
    /// The hint lasts 5 seconds.
    /// </summary>
    public void ShowNoRbnDataHint()
    {
        _noRbnHint = NoRbnDataHintText;
        _noRbnUntil = DateTime.UtcNow.AddMilliseconds(5000);
        if (_map.Visible) _map.Invalidate();
        // Expiry of the hint is handled in UiTick through TickNoRbnHint.
        if (!_uiTick.Enabled) _uiTick.Start();
    }

    void ClearNoRbnHint()
    {
        if (_noRbnHint == null) return;
        _noRbnHint = null;
        if (_map.Visible) _map.Invalidate();
    }
}
