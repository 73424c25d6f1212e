using System.Drawing;
using System.Windows.Forms;

namespace DaldeLia.App;

/// <summary>
/// A region of a form where we draw ourselves directly (waterfall). The surface is transparent
/// to hit-testing, so the mouse passes through to the form, and it does no background erase.
/// </summary>
internal sealed class WaterfallSurface : Control
{
    private const int WM_NCHITTEST = 0x0084;
    private const int WM_ERASEBKGND = 0x0014;
    private const int HTTRANSPARENT = -1;

    /// <summary>True: the surface may be cleared now.</summary>
    public Func<bool>? Idle;

    public WaterfallSurface()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque
            | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable
            | ControlStyles.StandardDoubleClick, false);
        TabStop = false;
    }

    protected override void WndProc(ref Message m)
    {
        // HTTRANSPARENT makes Windows send mouse input to the window underneath, the form.
        if (m.Msg == WM_NCHITTEST) { m.Result = (IntPtr)HTTRANSPARENT; return; }
        // Reporting 1 claims the background is already erased.
        if (m.Msg == WM_ERASEBKGND) { m.Result = (IntPtr)1; return; }            // no GDI erase
        base.WndProc(ref m);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Empty by design: no background erase.
    }

    public event Action? Exposed;

    protected override void OnPaint(PaintEventArgs e)
    {
        // Raised on every paint, idle or not, so the owner learns the surface needs redrawing.
        Exposed?.Invoke();
        // A null Idle or false leaves the opaque surface untouched.
        if (Idle?.Invoke() != true) return;
        e.Graphics.Clear(Color.Black);                                    // Clear, not FillRectangle: no brush allocation
    }
}
