using System.Linq;
using System.Windows.Forms;

namespace DaldeLia.App
{
    /// <summary>Number of rows the MenuStrip occupies when it is "wrapped".</summary>
    internal static class MenuStripRows
    {
        /// <summary>
        /// Items in one row share Bounds.Top, so distinct tops count the rows. Hidden items are
        /// excluded.
        /// </summary>
        public static int Rows(this MenuStrip m) => m.Items.Cast<ToolStripItem>()
            .Where(i => i.Visible && i.Available).Select(i => i.Bounds.Top).Distinct().Count();
    }
}
