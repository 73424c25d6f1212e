using System.Diagnostics;
using DaldeLia.App;
using DaldeLia.Core.Host;
using DaldeLia.Core.Rig;
using Xunit;
using static DaldeLia.Tests.RigLogTests;

namespace DaldeLia.Tests;

public class RigTests
{
    /// <summary>rigctld model 3013 (Paragon over CI-V): a tuned click sets the TAG, the ticker sends
    /// decoded text, the status frame lights TAG, and stopping puts the radio back.</summary>
    [Fact]
    public void ParagonTagTickerAndRestoreGoThroughRigctldSendRaw()
    {
        int port = FreePort();
        string log = Path.Combine(TempProfile(), "civ.log");
        using var stub = Process.Start(new ProcessStartInfo("python3", $"\"{Stub("paragon-rigctld.py")}\" {port} \"{log}\"") { UseShellExecute = false })!;
        try
        {
            Rigctl(port); // waits until the port answers
            using var rig = new RigManager();
            rig.Start(new AppSettings
            {
                RigBackend = "rigctld", RigctldModel = 3013, RigctldPort = port, RigReadMode = true,
                CivTagLength = 6, ParagonTickerEnabled = true,
            });
            var rc = rig.Controller!;
            Assert.True(SpinWait.SpinUntil(() => rc.Connected && rc.TagLed == true && rc.ActiveVfo == 'A', 10000), rc.Status);

            string? done = null;
            rig.ParagonTag!.Finished += (txt, ok) => done = ok + " " + txt;
            rig.ParagonTag.Set("dl1abc", 14_025_000);
            rc.RequestTune(14_025_000, RigCwMode.CW);
            Assert.True(SpinWait.SpinUntil(() => done != null, 8000), rc.Status);
            Assert.Equal("True Paragon TAG: DL1ABC", done);

            // the tune has reached the ticker (its clear on the frequency change), so the text stays
            Assert.True(SpinWait.SpinUntil(() => rig.Ticker!.Changes >= 1, 8000), "no frequency change seen");
            rig.Ticker!.Enqueue("cq test", 14_025_000);
            Assert.True(SpinWait.SpinUntil(() => rig.Ticker.Frames == 1 && rig.Ticker.Ok >= 2, 20000), $"frames {rig.Ticker.Frames} ok {rig.Ticker.Ok}");

            rig.Stop(); // restore: ticker and TAG cleared, VFO A, split off, mode, frequency
            string[] sent = File.ReadAllLines(log).Select(l => l.Split(' ')[0]).ToArray();
            Assert.True(sent.Contains("0xFE:0xFE:0x5E:0xE0:0x7E:0x01:0x44:0x4C:0x31:0x41:0x42:0x43:0xFD"));   // TAG DL1ABC
            Assert.True(sent.Contains("0xFE:0xFE:0x5E:0xE0:0x7E:0x05:0x43:0x51:0x20:0x54:0x45:0x53:0x54:0xFD")); // ticker CQ TEST
            Assert.Equal("0xFE:0xFE:0x5E:0xE0:0x7E:0x05:0xFD", sent[^4]);   // restore: ticker clear,
            Assert.Equal("0xFE:0xFE:0x5E:0xE0:0x7E:0x01:0xFD", sent[^3]);   // TAG clear,
            Assert.Equal("0xFE:0xFE:0x5E:0xE0:0x07:0x00:0xFD", sent[^2]);   // VFO A,
            Assert.Equal("0xFE:0xFE:0x5E:0xE0:0x0F:0x00:0xFD", sent[^1]);   // split off
        }
        finally { stub.Kill(); }
    }

    /// <summary>The transceiver dialog's "Test connection" for the direct Paragon asks for the
    /// 30-byte status block on the serial port and reports what it reads.</summary>
    [Fact]
    public void TestParagonReadsTheStatusBlock()
    {
        string port = Path.Combine(TempProfile(), "ttyPARAGON");
        using var stub = Process.Start(new ProcessStartInfo("python3", $"\"{Stub("paragon-serial.py")}\" \"{port}\" 14025.32 CW") { UseShellExecute = false })!;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => File.Exists(port), 5000));
            Assert.Equal(port + ": Paragon answers – 14025.32 kHz, CW, Filter 500 Hz, VFO A, AUX TAG (bit 0 set)",
                TransceiverForm.TestParagon(port, true, true));
        }
        finally { stub.Kill(); }
    }
}
