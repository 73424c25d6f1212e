/*
 * Shows a 10-band by 24-hour grid of reliability values for the chosen target, drawn by hand in a
 * double-buffered panel. Cell values are read from the controller's HoursValueAt on every paint.
 * The controller's HoursChanged event is passed to the UI thread with BeginInvoke, where it stores
 * the latest status, rewrites the status line and repaints. SetTarget, SetBand and SetLp change
 * what is drawn and repaint, and a one-minute timer repaints so the current-UTC-hour marking
 * moves. Closing the form stops the timer, unsubscribes from the controller and disposes the
 * cached bold font.
 */
using System.Globalization;

namespace DaldeLia.App;

/// <summary>24-hour reliability table form.</summary>
internal sealed class PropHoursForm : Form
{
    private readonly PropController _ctl;
    /// <summary>
    /// Called each time ShowStatus runs, so the status line shows the current power, gain and noise
    /// instead of the values at construction.
    /// </summary>
    private readonly Func<(decimal power, decimal gainDbi, string noise)> _station;
    private readonly Panel _grid = new GridPanel { Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Bottom };
    /// <summary>
    /// Ticks every 60000 ms, which is one minute.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 60000 };
    private bool _lp;
    private (double Lat, double Lon, string Name)? _target;
    private PropHoursStatus? _st;
    /// <summary>
    /// Index of the highlighted band row; PaintGrid treats values outside 0..9 as no highlight.
    /// </summary>
    private int _band;
    /// <summary>
    /// Created lazily on first paint and disposed when the form closes.
    /// </summary>
    private Font? _bold;

    public PropHoursForm(PropController ctl, bool lp, (double Lat, double Lon, string Name)? target,
        Func<(decimal power, decimal gainDbi, string noise)> station)
    {
        _ctl = ctl;
        _lp = lp;
        _target = target;
        _station = station;
        Text = "24-hour table – Propagation forecast";
        Icon = AppIcon.Get() ?? Icon;
        Size = new Size(this.LogicalToDeviceUnits(900), this.LogicalToDeviceUnits(360));
        MinimumSize = new Size(this.LogicalToDeviceUnits(600), this.LogicalToDeviceUnits(260));
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        ShowInTaskbar = false;
        WindowPlaces.Attach(this, "AusbreitungStunden");

        _status.Height = Font.Height + this.LogicalToDeviceUnits(8);
        Controls.Add(_grid);
        Controls.Add(_status);
        _grid.Paint += PaintGrid;
        ctl.HoursChanged += OnHours;
        _clock.Tick += (_, _) => _grid.Invalidate();
        _clock.Start();
        // Unsubscribing here keeps the controller from holding this form and calling OnHours after
        // it has closed.
        FormClosed += (_, _) =>
        {
            _clock.Stop();
            ctl.HoursChanged -= OnHours;
            _bold?.Dispose();
            _bold = null;
        };
        ShowStatus();
    }

    private void OnHours(PropHoursStatus s)
    {
        // BeginInvoke needs a window handle, so updates that arrive before the handle exists are
        // dropped and the status stays at the previous text until the next event.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(() =>
            {
                _st = s;
                ShowStatus();
                _grid.Invalidate();
            }));
        }
        catch (InvalidOperationException ex) { Core.Diagnostics.ZbLog.Ignored("PropHoursForm.Catch1", ex); }
    }

    public void SetTarget((double Lat, double Lon, string Name)? t)
    {
        _target = t;
        if (!IsDisposed)
        {
            _grid.Invalidate();
        }
    }

    internal (double Lat, double Lon, string Name)? TestTarget => _target;

    public void SetBand(int band)
    {
        // Skips the repaint when the band is unchanged.
        if (_band == band)
        {
            return;
        }
        _band = band;
        if (!IsDisposed)
        {
            _grid.Invalidate();
        }
    }

    /// <summary>
    /// These stay at -1 or empty until a paint gets past the target and size checks.
    /// </summary>
    internal int TestCurHour { get; private set; } = -1;
    internal int TestCurBand { get; private set; } = -1;
    internal int[] TestBest { get; private set; } = [];

    public void SetLp(bool lp)
    {
        _lp = lp;
        if (!IsDisposed)
        {
            ShowStatus();
            _grid.Invalidate();
        }
    }

    private void ShowStatus()
    {
        var st = _st;
        var (power, gain, noise) = _station();
        // Example: with status Done 7 and Running true the line reads "7/24 hours computed –
        // computing (low priority) …"; an error takes precedence over the progress count.
        var line = st is null ? "preparing …"
            : st.Error is not null ? "Error: " + st.Error
            : st.Done < 24 ? $"{st.Done}/24 hours computed" + (st.Running ? " – computing (low priority) …" : " …")
            : "all 24 hours computed";
        _status.Text = $"{(_lp ? "Long path (LP)" : "Short path (SP)")} · {power.ToString("0", EnUs)} W, {gain.ToString("0.#", EnUs)} dBi, {noise} · {line}";
        // An error turns the whole status line dark red.
        _status.ForeColor = st?.Error is null ? SystemColors.ControlText : Color.FromArgb(176, 0, 0);
    }

    /// <summary>
    /// Keeps "." as the decimal separator whatever the user's culture is.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    internal static readonly Color MarkColor = Color.FromArgb(176, 0, 176);

    /// <summary>
    /// NaN marks a missing value and gets light grey; 70 or more is green, 30 up to just under 70
    /// is yellow, and anything lower is grey, so 69.9 is yellow.
    /// </summary>
    internal static Color CellColor(double v)
    {
        if (double.IsNaN(v))
        {
            return Color.FromArgb(244, 244, 244);
        }

        return v >= 70 ? Color.FromArgb(126, 200, 138) : v >= 30 ? Color.FromArgb(242, 208, 106) : Color.FromArgb(230, 230, 230);
    }

    private void PaintGrid(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(SystemColors.Window);
        var fore = Color.FromArgb(32, 32, 32);
        // Without a target only the instruction text is drawn.
        if (_target is not (var tLat, var tLon, var tName))
        {
            TextRenderer.DrawText(g, "Please choose a target in the map under “Select target” at the top.",
                Font, new Rectangle(10, 10, _grid.ClientSize.Width - 20, _grid.ClientSize.Height - 20),
                fore, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        // Example: a target at -33.9, 151.2 named "Sydney" gives "Sydney – Target 33.9° S 151.2° E
        // · …".
        var header = (tName.Length > 0 ? tName + " – " : "")
            + $"Target {Math.Abs(tLat).ToString("0.0", EnUs)}° {(tLat >= 0 ? "N" : "S")} {Math.Abs(tLon).ToString("0.0", EnUs)}° {(tLon >= 0 ? "E" : "W")}"
            + $" · Reliability (BCR, %) {(_lp ? "LP" : "SP")} · hour UTC";
        int rowH = Font.Height;
        int top = this.LogicalToDeviceUnits(4);
        TextRenderer.DrawText(g, header, Font, new Rectangle(8, top, _grid.ClientSize.Width - 16, rowH),
            fore, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // The label column is sized for the text "160 m" plus padding.
        int labelW = TextRenderer.MeasureText("160 m", Font).Width + this.LogicalToDeviceUnits(10);
        // Leaves room for the header row and the hour-label row above the cells.
        int top2 = top + 2 * rowH + this.LogicalToDeviceUnits(8);
        int w = _grid.ClientSize.Width - labelW - 8, h = _grid.ClientSize.Height - top2 - 6;
        // When the panel is too small, only the header is drawn.
        if (w < 100 || h < 60)
        {
            return;
        }

        // Cell size in floating point, for example w = 840 gives cw = 35.
        float cw = w / 24f, ch = h / 10f;
        int curHour = DateTime.UtcNow.Hour;
        int hlBand = _band >= 0 && _band < 10 ? _band : -1;
        _bold ??= new Font(Font, FontStyle.Bold);
        TestCurHour = curHour;
        TestCurBand = hlBand;
        var mark = MarkColor;

        // Each value is fetched once per paint. Every row's best hour comes from
        // PropHoursBest.Best, and the cell at that hour is drawn in bold.
        var vals = new double[10, 24];
        var best = new int[10];
        for (int r = 0; r < 10; ++r)
        {
            var rowVals = new double[24];
            for (int hour = 0; hour < 24; ++hour)
            {
                vals[r, hour] = rowVals[hour] = _ctl.HoursValueAt(hour, r, _lp, tLat, tLon);
            }

            best[r] = PropHoursBest.Best(rowVals);
        }
        TestBest = best;

        for (int hour = 0; hour < 24; ++hour)
        {
            TextRenderer.DrawText(g, hour.ToString("00", EnUs), hour == curHour ? _bold : Font,
                new Rectangle((int)(labelW + hour * cw), top2 - rowH - this.LogicalToDeviceUnits(2), (int)cw + 1, rowH),
                hour == curHour ? mark : fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // A translucent wash (alpha 48) tints the current hour's column and the highlighted band's
        // row; a cell in both is tinted once.
        using var wash = new SolidBrush(Color.FromArgb(48, mark));
        for (int r = 0; r < 10; ++r)
        {
            int y0 = (int)(top2 + r * ch);
            TextRenderer.DrawText(g, PropZb.BandName(r), r == hlBand ? _bold : Font,
                new Rectangle(2, y0, labelW - 6, (int)ch), r == hlBand ? mark : fore,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            for (int hour = 0; hour < 24; ++hour)
            {
                double v = vals[r, hour];
                // Width is the difference of the rounded left edges of this cell and the next, so
                // cells meet without gaps. With labelW 50 and cw 35.4, hour 2 starts at 120 and
                // hour 3 at 156, giving width 36.
                var rect = new Rectangle((int)(labelW + hour * cw), y0, (int)(labelW + (hour + 1) * cw) - (int)(labelW + hour * cw),
                    (int)(top2 + (r + 1) * ch) - y0);
                using (SolidBrush brB = new SolidBrush(CellColor(v)))
                {
                    g.FillRectangle(brB, rect);
                }
                if (hour == curHour || r == hlBand)
                {
                    g.FillRectangle(wash, rect);
                }

                g.DrawRectangle(Pens.White, rect);
                // Missing values leave the cell blank.
                if (!double.IsNaN(v))
                {
                    TextRenderer.DrawText(g, v.ToString("0", EnUs), hour == best[r] ? _bold : Font, rect, fore,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }
        }
        using var pen = new Pen(mark, 2F);
        // Outlines the current hour's column across all 10 rows, and the highlighted band row when
        // there is one.
        g.DrawRectangle(pen, (int)(labelW + curHour * cw), top2, (int)cw, (int)(10 * ch));
        if (hlBand >= 0)
        {
            g.DrawRectangle(pen, labelW, (int)(top2 + hlBand * ch), (int)(24 * cw), (int)ch);
        }
    }

    /// <summary>
    /// Double buffering and ResizeRedraw make the whole grid repaint without flicker when resized.
    /// </summary>
    private sealed class GridPanel : Panel
    {
        public GridPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
