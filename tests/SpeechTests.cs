/*
 * Checks that key 7 in a text box, with the third argument true, chooses spelling the call, then
 * speaks two calls through SpeechOutput with ZB_SPEECH_WAV naming a temp directory that each
 * utterance is written into as a WAV, and compares the two file sizes.
 */
using DaldeLia.App;
using DaldeLia.Core.Speech;
using Xunit;

namespace DaldeLia.Tests;

public class SpeechTests
{
    [Fact]
    public void F7SpellsTheSelectedCallThroughEspeakIntoAWavThatGrowsWithTheCall()
    {
        var dir = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("ZB_SPEECH_WAV", dir);
        try
        {
            Assert.Equal(SpeechAction.CallIcao, SpeechKeys.Decide(7, FocusKind.TextBox, true));
            using var speech = new SpeechOutput();
            var done = new AutoResetEvent(false);
            var heard = new List<bool>();
            // Speaking reports true at the start and false at the end; each false releases the
            // wait before the next call.
            speech.Speaking += on => { lock (heard) heard.Add(on); if (!on) done.Set(); };
            speech.Apply("", 0, 100);
            foreach (var call in new[] { "K1A", "EA8/DL1ABC/P" })
            {
                speech.Speak(SpeechText.CallIcao(call));
                Assert.True(done.WaitOne(15000), "speech did not finish: " + speech.Error);
            }
            Assert.True(speech.Available, speech.Error);
            Assert.Equal("English (America)", speech.VoiceName);
            Assert.False(speech.SsmlFailed);
            // Runs of equal values collapse to one, so only changes count; two calls must give
            // exactly two on/off pairs.
            Assert.Equal(new[] { true, false, true, false }, heard.Where((on, i) => i == 0 || on != heard[i - 1]));   // the monitor ducks while each call is spoken
            var wavs = Directory.GetFiles(dir, "*.wav").OrderBy(f => f).Select(f => File.ReadAllBytes(f)).ToList();
            Assert.Equal(2, wavs.Count);
            Assert.All(wavs, w => Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(w, 0, 4)));
            // "Kilo one, Alfa" against "Echo Alfa eight, slash, Delta Lima one, Alfa, Bravo, Charlie, portable".
            Assert.True(wavs[1].Length > 3 * wavs[0].Length, $"{wavs[0].Length} vs {wavs[1].Length}");
        }
        finally { Environment.SetEnvironmentVariable("ZB_SPEECH_WAV", null); Directory.Delete(dir, true); }
    }
}
