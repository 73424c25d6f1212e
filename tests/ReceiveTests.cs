using System.Threading;
using System.Windows.Forms;
using DaldeLia.App;
using DaldeLia.Core.Audio;
using DaldeLia.Core.Host;
using Xunit;

namespace DaldeLia.Tests;

[Collection("MainForm")]  // windows run one at a time
public class ReceiveTests
{
    static readonly Dictionary<char, string> Code = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['K'] = "-.-", ['Q'] = "--.-", ['1'] = ".----",
    };

    // Keyed tone (PARIS timing, 5 ms edges) with a little seeded noise, between pauses.
    static float[] Cw(string text, double wpm, double toneHz, int rate)
    {
        double dit = 1.2 / wpm;
        var keys = new List<(bool On, double Sec)> { (false, 0.5) };
        foreach (var word in text.Split(' '))
        {
            foreach (var ch in word)
            {
                foreach (var el in Code[ch]) { keys.Add((true, el == '.' ? dit : 3 * dit)); keys.Add((false, dit)); }
                keys[^1] = (false, 3 * dit);
            }
            keys[^1] = (false, 7 * dit);
        }
        keys.Add((false, 1.0));
        var rnd = new Random(11);
        var x = new List<float>();
        double ramp = 0.005 * rate;
        foreach (var (on, sec) in keys)
        {
            int n = (int)(sec * rate);
            for (int i = 0; i < n; i++)
            {
                double env = on ? 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, Math.Min(i / ramp, (n - i) / ramp))) : 0;
                x.Add((float)(0.3 * env * Math.Sin(2 * Math.PI * toneHz * x.Count / rate) + 0.02 * (rnd.NextDouble() - 0.5)));
            }
        }
        return x.ToArray();
    }

    /// <summary>File → Open with an audio WAV: the file plays through the host, the decoded call
    /// reaches the call list, and the status bar tells when the file has ended. An I/Q file opened
    /// next moves the view's base to its centre; the call keeps its true frequency.</summary>
    [Fact]
    public void OpeningAWavInTheMainWindowPutsItsCallInTheCallList()
    {
        string dir = Path.Combine(Path.GetTempPath(), "receive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string wav = Path.Combine(dir, "cw.wav"), scp = Path.Combine(dir, "master.scp");
        WavFile.WriteMono(wav, Cw("CQ DE K1ABC K1ABC K", 26, 700, 12000), 12000);
        File.WriteAllText(scp, "K1ABC\n");
        string iq = Path.Combine(dir, IqWavFile.MakeFileName(14_070_000, 48000, DateTime.Now));
        using (var rec = new AsyncIqRecorder(iq, 48000, 14_070_000, float32: false)) rec.Write(new float[96000], 96000);
        Exception? failure = null;
        bool found = false, ended = false;
        bool opened = false;
        double? afterIq = null;
        string seen = "";
        var ui = new Thread(() =>
        {
            try
            {
                AppSettings.DirOverride = dir;
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => failure ??= e.Exception;
                var settings = AppSettings.Load();
                settings.NoSave = true;
                settings.OwnCall = "DL0TST";
                settings.N1mmScpFile = scp;
                using var form = new MainForm(settings);
                var until = DateTime.UtcNow.AddSeconds(45);
                var poll = new System.Windows.Forms.Timer { Interval = 200 };
                poll.Tick += (_, _) =>
                {
                    // A crash test elsewhere in this process leaves SessionGuard's unclean flag set;
                    // its safe-start notice is dismissed as a user would.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text.EndsWith("safe start")).ToList()) box.Close();
                    found |= form.TestCallList.Entries.Any(e => e.Call == "K1ABC");
                    ended |= form.TestStatusText.StartsWith("File ended: cw.wav");
                    seen = form.TestStatusText + " / " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text));
                    if (found && ended && !opened) { opened = true; form.TestOpenFile(iq); }
                    if (form.TestView.BaseHz == 14_070_000)
                        afterIq = form.TestView.BaseHz + form.TestCallList.Entries.Single(e => e.Call == "K1ABC").FrequencyHz;
                    if (afterIq != null || DateTime.UtcNow > until) { poll.Stop(); form.Close(); }
                };
                form.Shown += (_, _) => { form.TestOpenFile(wav); poll.Start(); };
                Application.Run(form);
            }
            catch (Exception ex) { failure ??= ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Assert.True(ui.Join(TimeSpan.FromSeconds(90)), "the window did not close: " + seen);
            Assert.Null(failure);
            Assert.True(found, "K1ABC not in the call list: " + seen);
            Assert.True(ended, "no \"File ended\" status: " + seen);
            Assert.InRange(afterIq ?? 0, 650, 750);                  // 700 Hz, not 14 070.7 kHz
        }
        finally
        {
            AppSettings.DirOverride = null;
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A streamed WAV whose data chunk still holds the all-ones placeholder length reads
    /// the samples present.</summary>
    [Fact]
    public void StreamedWavWithThePlaceholderDataLengthReadsItsSamples()
    {
        string wav = Path.Combine(Path.GetTempPath(), "streamed-" + Guid.NewGuid().ToString("N") + ".wav");
        WavFile.WriteMono(wav, new[] { 0.5f, -0.5f, 0.25f }, 12000);
        using (var fs = File.OpenWrite(wav)) { fs.Position = 40; fs.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4); }
        Assert.Equal(3, WavFile.Read(wav).Mono.Length);
        File.Delete(wav);
    }

    /// <summary>An overdriven Softrock block with a sample at the negative 16-bit limit is
    /// processed and counted as clipping.</summary>
    [Fact]
    public void SoftrockBlockAtTheNegativeFullScaleCountsAsClipping()
    {
        var proc = new DaldeLia.Core.Sources.SoftrockIqProcessor(new DaldeLia.Core.Sources.SoftrockIqOptions(), 48000);
        var iq = new float[4];
        byte[] pcm = { 0x00, 0x80, 0x00, 0x00, 0x00, 0x10, 0x00, 0x10 };   // L = -32768, R = 0; then 4096, 4096
        Assert.Equal(4, proc.ProcessPcm16(pcm, iq, out float peak, out float clip));
        Assert.Equal((1f, 0.25f), (peak, clip));
    }
}
