// DPI members of .NET Framework 4.7+ WinForms that Mono's WinForms lacks, mapped onto the screen DPI
// (96 where none can be read). Instance members of a real framework take precedence.
namespace System.Windows.Forms
{
    /// <summary>The arguments of a DPI change (Mono raises none).</summary>
    public sealed class DpiChangedEventArgs : System.ComponentModel.CancelEventArgs
    {
        public DpiChangedEventArgs(int oldDpi, int newDpi) { DeviceDpiOld = oldDpi; DeviceDpiNew = newDpi; }
        public int DeviceDpiOld { get; }
        public int DeviceDpiNew { get; }
    }
}

namespace DaldeLia.App
{
    internal static class WinFormsShims
    {
        static int _dpi;

        /// <summary>The screen's DPI, read once; 96 when it cannot be read.</summary>
        static int ScreenDpi
        {
            get
            {
                if (_dpi > 0) return _dpi;
                int d = 96;
                try { using var g = Graphics.FromHwnd(IntPtr.Zero); if (g.DpiX >= 48) d = (int)Math.Round(g.DpiX); }
                catch (Exception) { }
                return _dpi = d;
            }
        }

        extension(Control c)
        {
            public int DeviceDpi => ScreenDpi;
            public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi / 96.0);
        }
    }
}
