// Stand-in for the Windows speech engine (System.Speech.Synthesis) that hands the text on to
// Debian's espeak-ng: an installed voice as `espeak-ng --voices` lists it, the prompt a Speak call
// returns, and the event arguments it raises.
using System.ComponentModel;
using System.Globalization;

namespace System.Speech.Synthesis;

public sealed class VoiceInfo
{
    internal VoiceInfo(string name, CultureInfo culture, string id) { Name = name; Culture = culture; Id = id; }
    public string Name { get; }
    public CultureInfo Culture { get; }
    /// <summary>espeak-ng's voice file (its -v argument).</summary>
    internal string Id { get; }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo info) => VoiceInfo = info;
    public VoiceInfo VoiceInfo { get; }
    public bool Enabled { get; } = true;
}

public class Prompt
{
    internal Prompt(string text, bool ssml) { Text = text; Ssml = ssml; }
    internal string Text { get; }
    internal bool Ssml { get; }
}

public abstract class PromptEventArgs : AsyncCompletedEventArgs
{
    internal PromptEventArgs(Prompt prompt, Exception? error, bool cancelled) : base(error, cancelled, prompt) => Prompt = prompt;
    public Prompt Prompt { get; }
}

public sealed class SpeakStartedEventArgs : PromptEventArgs
{
    internal SpeakStartedEventArgs(Prompt prompt) : base(prompt, null, false) { }
}

public sealed class SpeakCompletedEventArgs : PromptEventArgs
{
    internal SpeakCompletedEventArgs(Prompt prompt, Exception? error, bool cancelled) : base(prompt, error, cancelled) { }
}
