/*
 * Gives MainForm shorthand access to host components, the effective sample rate, and a constructor
 * that loads settings.
 */
using System.Windows.Forms;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

public sealed partial class MainForm : Form
{
    private WaterfallProcessor _wf   => _host.Waterfall;
    /// <summary>
    /// A non-null _safeRate overrides the configured SDR sample rate.
    /// </summary>
    private int EffectiveRate => _safeRate ?? _settings.SdrSampleRate;
    private TelnetSpotServer   _telnet => _host.Telnet;

    public MainForm() : this(AppSettings.Load()) { }
}
