namespace DaldeLia.Core.Decoding
{
    /// <summary>Mode-independent view of the timing-adapted decoders. The engine asks
    /// this interface by slot id and never learns which mode produced the values.</summary>
    public interface IMorseTiming
    {
        double DitMs { get; }
        double Wpm { get; }
        bool Calibrated { get; }
        /// <summary>
        /// These members match IChannelDecoder in name and type, so a class implementing both
        /// interfaces can serve both with one public member each.
        /// </summary>
        double Confidence { get; }
        int MarksSeen { get; }
        double WordConfidence { get; }
        double ValidCharFraction { get; }
        int AcceptedChars { get; }
        int RejectedWords { get; }
        string PendingWord { get; }
        double WordThreshold { get; set; }
        double CurrentSnrDb { get; set; }

        /// <summary>
        /// Called once per audio sample with the receiver's squelch verdict and the current
        /// tick period. Does nothing by default.
        /// </summary>
        void Level(double x, bool squelch, double tickMs) { }

        /// <summary>Soft word evaluation, or null when the decoder offers none.</summary>
        WordSoft? Soft => null;

        void Mark(double ms, double strength);
        void Space(double ms, double level);
        void Idle(double offMs);
        void Interrupt();
        /// <summary>
        /// This is null by default here as well, so callers must handle a missing array.
        /// </summary>
        double[]? LastWordCharQ => null;
        event System.Action<string, double, bool> WordEvaluated;
    }
}
