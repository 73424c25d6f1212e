/*
 * Supplies the custom-painted controls of the main window. An analogue SignalMeter draws a needle
 * over an SNR or S-unit arc and is fed by repeated Advance calls with the newest value and the
 * elapsed time. A MeterBlock case hosts the meter and the StudioFader columns and can be dragged
 * by its grab bar. Each fader paints over a hidden TrackBar and writes its value back to it.
 * Dragging the meter or the block clamps the new location to the parent's client area through
 * MeterDrag.Clamp, raises PositionChanged on release and raises PositionReset on a double-click. A
 * flat label button, a menu strip that acts on the first click, and dark renderers for tabs, menus
 * and the status strip complete the set.
 */
using System.Drawing.Drawing2D;
using DaldeLia.Core.Display;

namespace DaldeLia.App;

// Small controls and renderers of the main window.

/// <summary>Analogue instrument: SNR (dB in 500 Hz) or S units, needle with fast attack and set decay.</summary>
public sealed class SignalMeter : Control
{
    public enum MeterMode { Snr, S }

    private MeterMode _mode = MeterMode.Snr;
    /// <summary>
    /// NaN while there is no measurement; painting then leaves out the needle and shows a dash as
    /// the readout.
    /// </summary>
    private double _needle = double.NaN;
    /// <summary>
    /// Copied from _needle on every Advance and cleared with it by ResetNeedle, so it always equals
    /// the needle position.
    /// </summary>
    private double _peak = double.NaN;
    private bool _sAvailable;
    /// <summary>
    /// _dragFrom is the press point in meter coordinates. _dragging is set only by a left press
    /// outside the mode box while DragTarget is set.
    /// </summary>
    private Point _dragFrom;
    private bool _dragging;

    public SignalMeter()
    {
        // Double buffering with all painting in WM_PAINT keeps the frequent Invalidate calls from
        // Advance from flickering. ResizeRedraw repaints the dial whenever the size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        Size = new Size(SignalMeterStyle.Width, SignalMeterStyle.Height);
    }

    public MeterMode Mode { get => _mode; set { _mode = value; Invalidate(); } }
    /// <summary>
    /// Decay time in milliseconds for a falling needle; Advance treats values below 1 as 1.
    /// </summary>
    public int DecayMs { get; set; } = 300;
    /// <summary>
    /// Only a real change triggers a repaint, so assigning the same value repeatedly costs nothing.
    /// </summary>
    public bool SAvailable { get => _sAvailable; set { if (_sAvailable != value) { _sAvailable = value; Invalidate(); } } }
    /// <summary>The S scale is shown only when chosen and the TRX S-meter can be read.</summary>
    public bool ShowsS => _mode == MeterMode.S && _sAvailable;
    public bool Calibrated { get; set; }
    public string BandText { get; set; } = "";
    /// <summary>Needle position (highest value of the recent travel); NaN when there is no measurement.</summary>
    public double PeakValue => _peak;
    /// <summary>Control that is moved when the instrument is dragged (the meter block).</summary>
    public Control? DragTarget { get; set; }

    public event Action<MeterMode>? ModeSelected;
    public event Action? PositionChanged;
    public event Action? PositionReset;

    public void ResetNeedle() { _needle = _peak = double.NaN; Invalidate(); }

    /// <summary>Moves the needle toward value: attack within one tick, decay with DecayMs.</summary>
    public void Advance(double value, double dt)
    {
        // A NaN value blanks the needle, and a first or rising value jumps straight to it. A
        // falling value closes the fraction dt·1000/DecayMs of the gap, capped at 1, with dt in
        // seconds. Example: needle 20, value 10, dt 0.1, DecayMs 300 gives 20 − 10·0.333 ≈ 16.7.
        if (double.IsNaN(value)) _needle = double.NaN;
        else if (double.IsNaN(_needle) || value >= _needle) _needle = value;
        else _needle += (value - _needle) * Math.Min(1.0, dt * 1000.0 / Math.Max(1, DecayMs));
        _peak = _needle;
        Invalidate();
    }

    /// <summary>
    /// Lo and Hi are the dial ends. In S mode the value counts S units, and values above 9 stand
    /// for 10 dB steps over S9.
    /// </summary>
    private (double Lo, double Hi) Range => ShowsS ? (0, 15) : (-10, 40);   // S0 … S9+60 dB / −10 … +40 dB

    /// <summary>
    /// Mode toggle box of 34×16 pixels in the lower-right corner; the paint, click and double-click
    /// code all use this one rectangle.
    /// </summary>
    private Rectangle ModeBox => new(Width - 38, Height - 20, 34, 16);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var face = SignalMeterStyle.Face;
        using (var b = new SolidBrush(Color.FromArgb(face.Item1, face.Item2, face.Item3)))
            g.FillRectangle(b, 2, 2, Width - 4, Height - 4);
        var (lo, hi) = Range;
        // The pivot sits near the bottom centre. The radius is limited by both half the width and
        // the height, so the arc fits both ways.
        var pivot = new PointF(Width / 2f, Height - 6);
        float radius = Math.Min(Width / 2f - 10, Height - 18);
        using var scalePen = new Pen(Color.FromArgb(60, 50, 30), 1.2f);
        using var font = new Font("Segoe UI", 6.5f);
        int steps = ShowsS ? 15 : 10;
        for (int i = 0; i <= steps; i++)
        {
            double v = lo + (hi - lo) * i / steps;
            // Angles run from 0.8π (left) at the low end to 0.2π (right) at the high end, a 108°
            // arc. Sine is subtracted because screen y grows downward.
            double a = Math.PI * (0.8 - 0.6 * i / steps);
            var p1 = new PointF(pivot.X + (float)(Math.Cos(a) * radius), pivot.Y - (float)(Math.Sin(a) * radius));
            var p2 = new PointF(pivot.X + (float)(Math.Cos(a) * (radius - 5)), pivot.Y - (float)(Math.Sin(a) * (radius - 5)));
            g.DrawLine(scalePen, p1, p2);
            // Labels go on every third tick in S mode (0, 3, 6, 9, +30, +60) and on every second
            // tick in SNR mode (−10, 0, 10, 20, 30, 40).
            if (i % (ShowsS ? 3 : 2) == 0)
            {
                // Example: S value 12 is above 9, so it is labelled "+" followed by (12 − 9)·10,
                // that is +30.
                string t = ShowsS ? (v <= 9 ? v.ToString("0") : "+" + ((v - 9) * 10).ToString("0")) : v.ToString("0");
                var sz = g.MeasureString(t, font);
                g.DrawString(t, font, Brushes.Black, p2.X - sz.Width / 2, p2.Y + 1);
            }
        }
        if (!double.IsNaN(_needle))
        {
            // Values outside the range pin the needle at the nearer dial end instead of leaving
            // the arc.
            double t = Math.Clamp((_needle - lo) / (hi - lo), 0, 1);
            double a = Math.PI * (0.8 - 0.6 * t);
            using var needle = new Pen(Color.FromArgb(160, 20, 20), 1.6f);
            g.DrawLine(needle, pivot, new PointF(pivot.X + (float)(Math.Cos(a) * (radius + 2)), pivot.Y - (float)(Math.Sin(a) * (radius + 2))));
        }
        // Example: a needle of 11.5 in S mode reads S9+25, and a negative S value reads S0.
        string value = double.IsNaN(_needle) ? "–"
            : ShowsS ? (_needle <= 9 ? $"S{Math.Max(0, _needle):0}" : $"S9+{(_needle - 9) * 10:0}") : $"{_needle:0} dB";
        g.DrawString(value, font, Brushes.Black, 6, Height - 18);
        // The asterisk after the band text marks an uncalibrated meter.
        if (BandText.Length > 0) g.DrawString(BandText + (Calibrated ? "" : " *"), font, Brushes.DimGray, 6, 4);
        var box = ModeBox;
        g.DrawRectangle(Pens.DimGray, box);
        TextRenderer.DrawText(g, ShowsS ? "S" : "SNR", font, box, Color.Black,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        if (ModeBox.Contains(e.Location))
        {
            // The click does not change _mode itself. It only raises ModeSelected with the
            // opposite mode, so the dial switches only once the Mode setter is called.
            ModeSelected?.Invoke(_mode == MeterMode.S ? MeterMode.Snr : MeterMode.S);
            return;
        }
        // A drag begins only when a DragTarget exists; the press point is kept as the offset for
        // later moves.
        _dragging = DragTarget != null; _dragFrom = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging || DragTarget == null) return;
        var t = DragTarget;
        // Moves the target by the mouse offset from the press point, in the parent's coordinates,
        // keeping it wholly inside the parent's client size. Without a parent the area is taken as
        // 1×1.
        var p = MeterDrag.Clamp(t.Left + e.X - _dragFrom.X, t.Top + e.Y - _dragFrom.Y, t.Width, t.Height, 0, 0,
            Math.Max(1, t.Parent?.ClientSize.Width ?? 1), Math.Max(1, t.Parent?.ClientSize.Height ?? 1));
        t.Location = new Point(p.X, p.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // PositionChanged fires once per finished drag, on release, and not on each move.
        if (_dragging) { _dragging = false; PositionChanged?.Invoke(); }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Double-clicks inside the mode box do not reset the position.
        if (!ModeBox.Contains(e.Location)) PositionReset?.Invoke();
    }
}

/// <summary>Keeps a dragged box inside its parent's client area.</summary>
public static class MeterDrag
{
    /// <summary>
    /// The right and bottom limits are reduced by the box size, and the left/top limit wins when
    /// the box is larger than the area. Example: x 950, w 100, right 1000 gives 900.
    /// </summary>
    public static (int X, int Y) Clamp(int x, int y, int w, int h, int left, int top, int right, int bottom) =>
        (Math.Max(left, Math.Min(x, right - w)), Math.Max(top, Math.Min(y, bottom - h)));
}

/// <summary>Case holding the instrument and the four studio faders, with a grab bar to move it.</summary>
public sealed class MeterBlock : Control
{
    private readonly SignalMeter _meter;
    /// <summary>
    /// Empty until SetFaders is called; layout skips null entries.
    /// </summary>
    private StudioFader[] _faders = Array.Empty<StudioFader>();
    private Font? _gripFont;
    /// <summary>
    /// Height of the grab bar in pixels, rescaled by LayoutBlock. Only presses above this line
    /// start a drag of the block.
    /// </summary>
    private int _grip = StyleA2.GripH;
    private Point _dragFrom;
    private bool _dragging;

    public MeterBlock(SignalMeter meter)
    {
        _meter = meter;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(StyleA2.BlockCase.R, StyleA2.BlockCase.G, StyleA2.BlockCase.B);
        Controls.Add(meter);
        Visible = false;
    }

    public event Action? PositionChanged;
    public event Action? PositionReset;

    public void SetFaders(StudioFader[] faders)
    {
        _faders = faders;
        // Adds a fader only if it is not already a child, so repeated calls with the same faders
        // do not duplicate them.
        foreach (var f in faders) if (f != null && f.Parent != this) Controls.Add(f);
    }

    /// <summary>Places instrument and faders for the scale s (1 = 96 dpi) in a block of the given size.</summary>
    public void LayoutBlock(double s, Size size, bool meterShown)
    {
        _grip = (int)(StyleA2.GripH * s);
        int pad = (int)(StyleA2.BlockPad * s);
        // With the meter shown, each fader gets half a column and the instrument takes the
        // remaining width. Without the meter, faders use full columns and the block shrinks to
        // their total width plus padding.
        int faderW = (int)(StyleA2.FaderColW * s * 0.5);
        int fadersW = meterShown ? _faders.Length * faderW : _faders.Length * (int)(StyleA2.FaderColW * s);
        // The meter keeps at least 40 px even when the faders leave less room.
        int meterW = meterShown ? Math.Max(40, size.Width - fadersW - 2 * pad - (int)(StyleA2.MeterGap * s)) : 0;
        // Inner height leaves room for the grab bar above and the bottom margin, and never drops
        // below 20 px.
        int innerH = Math.Max(20, size.Height - _grip - (int)(StyleA2.BlockBottom * s));
        var want = meterShown ? size : new Size(fadersW + 2 * pad, size.Height);
        // Size is assigned only when it differs, which avoids a needless resize and relayout.
        if (Size != want) Size = want;
        if (meterShown) _meter.Bounds = new Rectangle(pad, _grip, meterW, innerH);
        // Faders start right of the meter plus the gap, or at the padding when the meter is
        // hidden.
        int x = meterShown ? pad + meterW + (int)(StyleA2.MeterGap * s) : pad;
        int fw = meterShown ? faderW : (int)(StyleA2.FaderColW * s);
        foreach (var f in _faders)
        {
            if (f == null) continue;
            f.Bounds = new Rectangle(x, _grip, fw, innerH);
            x += fw;
        }
        Invalidate();
    }

    public void DisposeFonts() { _gripFont?.Dispose(); _gripFont = null; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var grip = StyleA2.Grip; var edge = StyleA2.BlockEdge;
        using (var b = new SolidBrush(Color.FromArgb(grip.R, grip.G, grip.B))) g.FillRectangle(b, 0, 0, Width, _grip);
        using (var p = new Pen(Color.FromArgb(edge.R, edge.G, edge.B))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        using var dot = new SolidBrush(Color.FromArgb(edge.R, edge.G, edge.B));
        // Draws five grip dots 6 px apart, from centre −12 to centre +12, halfway down the bar.
        for (int x = Width / 2 - 12; x <= Width / 2 + 12; x += 6) g.FillEllipse(dot, x, _grip / 2 - 1, 3, 3);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Presses below the grab bar land on the meter or the faders, which are child controls, so
        // only the bar drags the block.
        if (e.Button == MouseButtons.Left && e.Y < _grip) { _dragging = true; _dragFrom = e.Location; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;
        var p = MeterDrag.Clamp(Left + e.X - _dragFrom.X, Top + e.Y - _dragFrom.Y, Width, Height, 0, 0,
            Math.Max(1, Parent?.ClientSize.Width ?? 1), Math.Max(1, Parent?.ClientSize.Height ?? 1));
        Location = new Point(p.X, p.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging) { _dragging = false; PositionChanged?.Invoke(); }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Y < _grip) PositionReset?.Invoke();
    }
}

/// <summary>Studio fader drawn over a hidden TrackBar: the TrackBar keeps value, range and events.</summary>
public sealed class StudioFader : Control
{
    /// <summary>
    /// Value, range and enabled state live in the TrackBar. Painting reads them, and dragging
    /// writes Value back, which raises the TrackBar's own change events.
    /// </summary>
    private readonly TrackBar _tb;
    private bool _dragging;

    public StudioFader(TrackBar tb)
    {
        _tb = tb;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(StyleA2.BlockCase.R, StyleA2.BlockCase.G, StyleA2.BlockCase.B);
    }

    /// <summary>Head caption, unit and value text.</summary>
    public Func<(string Caption, string Unit, string Value)>? Caption { get; set; }
    /// <summary>
    /// Owner-supplied callbacks: Ticks gives the scale marks, while ForwardWheel and ForwardMouseUp
    /// pass wheel turns and drag ends on to the owner.
    /// </summary>
    public Func<IReadOnlyList<FaderScale.Tick>>? Ticks { get; set; }
    public Action<MouseEventArgs>? ForwardWheel { get; set; }
    public Action<MouseEventArgs>? ForwardMouseUp { get; set; }

    /// <summary>
    /// The track runs from TrackTop down to Height minus TrackBottom and is at least one pixel long
    /// even in a very short control.
    /// </summary>
    private (int T0, int T1) Track => (StyleA2.TrackTop, Math.Max(StyleA2.TrackTop + 1, Height - StyleA2.TrackBottom));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var (t0, t1) = Track;
        int cx = Width / 2;
        Color C((int R, int G, int B) c) => Color.FromArgb(c.R, c.G, c.B);
        using var font = new Font("Segoe UI", 7f);
        // Without a Caption callback the head line and value line are empty.
        var (cap, unit, val) = Caption?.Invoke() ?? ("", "", "");
        var textCol = _tb.Enabled ? C(StyleA2.Text) : C(StyleA2.TextNa);
        TextRenderer.DrawText(g, cap, font, new Rectangle(0, 0, Width, 13), textCol, TextFormatFlags.HorizontalCenter);
        // Trim drops the stray space when the value or the unit is empty.
        TextRenderer.DrawText(g, (val + " " + unit).Trim(), font, new Rectangle(0, 13, Width, 13), textCol, TextFormatFlags.HorizontalCenter);
        using (var slot = new SolidBrush(C(StyleA2.Slot))) g.FillRectangle(slot, cx - StyleA2.SlotW / 2, t0, StyleA2.SlotW, t1 - t0);
        if (Ticks?.Invoke() is { } ticks)
        {
            using var major = new Pen(C(StyleA2.TickMajor));
            using var minor = new Pen(C(StyleA2.TickMinor));
            foreach (var t in ticks)
            {
                // FaderScale.Pos is scaled by the track length from the TrackBar's Minimum and
                // Maximum, turning each tick value into a pixel row.
                int y = (int)Math.Round(t0 + (t1 - t0) * FaderScale.Pos(t.Value, _tb.Minimum, _tb.Maximum));
                g.DrawLine(t.Major ? major : minor, cx + 6, y, cx + (t.Major ? 12 : 9), y);
                if (t.Label != null)
                    TextRenderer.DrawText(g, t.Label, font, new Point(cx + 13, y - 6), C(StyleA2.ScaleText));
            }
        }
        // The cap centre uses the same mapping as the ticks, so it lines up with the scale.
        int cy = (int)Math.Round(t0 + (t1 - t0) * FaderScale.Pos(_tb.Value, _tb.Minimum, _tb.Maximum));
        var capRect = new Rectangle(cx - StyleA2.CapW / 2, cy - StyleA2.CapH / 2, StyleA2.CapW, StyleA2.CapH);
        using (var capB = new SolidBrush(C(StyleA2.Cap))) g.FillRectangle(capB, capRect);
        using (var edge = new Pen(C(StyleA2.CapEdge))) g.DrawRectangle(edge, capRect);
        using (var mark = new Pen(C(StyleA2.CapMark))) g.DrawLine(mark, capRect.Left + 2, cy, capRect.Right - 2, cy);
    }

    private void SetFrom(int y)
    {
        var (t0, t1) = Track;
        // The pixel row is turned back into a value and clamped, because a captured drag can go
        // past the track ends and TrackBar.Value rejects out-of-range values. Value is assigned
        // only on change, so no redundant events fire.
        int v = FaderScale.ValueAt(y, t0, t1, _tb.Minimum, _tb.Maximum);
        v = Math.Max(_tb.Minimum, Math.Min(_tb.Maximum, v));
        if (_tb.Value != v) _tb.Value = v;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !_tb.Enabled) return;
        // Capture keeps mouse moves arriving when the pointer leaves the control mid-drag; the
        // press itself already jumps the value to the pointer.
        _dragging = true; Capture = true; SetFrom(e.Y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) SetFrom(e.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false; Capture = false;
        // The owner receives the release once per adjustment, after the drag has ended.
        ForwardMouseUp?.Invoke(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel turns are passed on only while the TrackBar is enabled.
        if (_tb.Enabled) ForwardWheel?.Invoke(e);
    }
}

/// <summary>Flat button drawn as a label with a thin border.</summary>
public sealed class LabelButton : Control
{
    private Color _border = Color.Gray;

    public LabelButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    public Color BorderColor { get => _border; set { _border = value; Invalidate(); } }

    /// <summary>Size that fits text in font at the given dpi, with a small margin.</summary>
    public static Size SizeFor(string text, Font font, int dpi)
    {
        var t = TextRenderer.MeasureText(text ?? "", font);
        // The margin is 6 px at 96 dpi, scaled by dpi. Example: at 144 dpi m = 9, which adds 9 to
        // the width and 4 to the height.
        int m = (int)Math.Round(6 * dpi / 96.0);
        return new Size(t.Width + m, t.Height + m / 2);
    }

    /// <summary>
    /// Text is drawn in OnPaint, so a text change must repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var pen = new Pen(_border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        // A disabled button draws its text in the system grey text colour.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>Menu strip that acts on the first click even while the window is not active.</summary>
public sealed class ClickThroughMenuStrip : MenuStrip
{
    private const int WM_MOUSEACTIVATE = 0x21, MA_ACTIVATEANDEAT = 2, MA_ACTIVATE = 1;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // When the base handling answers WM_MOUSEACTIVATE with MA_ACTIVATEANDEAT, the window would
        // be activated but the click dropped. Replacing the answer with MA_ACTIVATE activates the
        // window and still delivers the click.
        if (m.Msg == WM_MOUSEACTIVATE && m.Result == (IntPtr)MA_ACTIVATEANDEAT) m.Result = (IntPtr)MA_ACTIVATE;
    }
}

/// <summary>Tab control with dark owner-drawn tabs in the StyleA1 colours.</summary>
public sealed class DarkTabs : TabControl
{
    public DarkTabs()
    {
        // With OwnerDrawFixed, every tab is painted through OnDrawItem.
        DrawMode = TabDrawMode.OwnerDrawFixed;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        base.OnDrawItem(e);
        if (e.Index < 0 || e.Index >= TabPages.Count) return;
        static Color C((int r, int g, int b) c) => Color.FromArgb(c.r, c.g, c.b);
        bool sel = e.Index == SelectedIndex;
        using var back = new SolidBrush(C(sel ? StyleA1.GridSelect : StyleA1.Bar));
        e.Graphics.FillRectangle(back, e.Bounds);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, C(sel ? StyleA1.Text : StyleA1.Text2),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>Dark menu colours of the A2 style (menu strip and its drop-downs).</summary>
public sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    private static Color C((int R, int G, int B) c) => Color.FromArgb(c.R, c.G, c.B);

    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Top-level items that still have the default ControlText colour get the menu colour, or
        // the disabled colour when disabled. Items with their own ForeColor keep it, and any other
        // disabled item also gets the disabled colour.
        if (e.Item.Owner is MenuStrip && e.Item.ForeColor == SystemColors.ControlText)
            e.TextColor = e.Item.Enabled ? C(StyleA2.Menu) : C(StyleA2.MenuDisabled);
        else if (!e.Item.Enabled) e.TextColor = C(StyleA2.MenuDisabled);
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // Only the arrows of top-level items are recoloured.
        if (e.Item?.Owner is MenuStrip) e.ArrowColor = C(StyleA2.Menu);
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Gives the strip a flat background, with the same begin and end colour, and uses a single
    /// hover colour for both selected and pressed items.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static Color Bar => C(StyleA2.Bar);
        private static Color Hover => C(StyleA2.MenuHover);
        private static Color Line => C(StyleA2.MenuLine);
        public override Color MenuStripGradientBegin => Bar;
        public override Color MenuStripGradientEnd => Bar;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color MenuItemBorder => Line;
        public override Color MenuBorder => Line;
    }
}

/// <summary>Status bar in the StyleA1 colours without the 3D grip and borders.</summary>
public sealed class StatusRenderer : ToolStripProfessionalRenderer
{
    public StatusRenderer() { RoundedEdges = false; }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // A plain fill with the strip's own BackColor replaces the gradient background.
        using var b = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        var c = StyleA1.Edge;
        using var p = new Pen(Color.FromArgb(c.r, c.g, c.b));
        // The only border drawn is a one-pixel line along the top edge.
        e.Graphics.DrawLine(p, 0, 0, e.ToolStrip.Width, 0);
    }
}
