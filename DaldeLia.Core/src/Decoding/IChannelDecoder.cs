namespace DaldeLia.Core.Decoding
{
    /// <summary>Mode-agnostic view of one decoder channel, whatever its mode.
    /// Int-keyed so the engine can ask by slot id without knowing which modes exist.</summary>
    public interface IChannelDecoder
    {
        int Id { get; }
        string Mode { get; }
        double FrequencyHz { get; }
        void SetFrequency(double hz);
        double FilterCutoffHz { get; }
        double Speed { get; }
        bool SpeedPlausible { get; }
        double SignalLevel { get; }
        double SnrDb { get; }
        bool KeyDown { get; }
        long TicksSinceLastMark { get; }
        double Confidence { get; }
        int MarksSeen { get; }
        double WordConfidence { get; }
        /// <summary>
        /// Decoders that do not measure valid characters report 0.5.
        /// </summary>
        double ValidCharFraction => 0.5;
        int AcceptedChars { get; }
        double WordThreshold { get; set; }
        string PendingWord { get; }
        /// <summary>Visible text and monotonic total in one snapshot.</summary>
        (string Text, long Total) TextWithTotal { get; }
        bool Visible { get; set; }
        bool CarrierPresent { get; set; }
        event System.Action<string, double, bool> WordEvaluated;
        /// <summary>Prime the slot with history samples.</summary>
        void Prime(System.ReadOnlySpan<float> histRe, System.ReadOnlySpan<float> histIm);
        void Process(float re, float im, bool blanked);
        void ScaleLevels(double factor);
        void Interrupt();
        /// <summary>SNR shown to the user; by default the same as SnrDb.</summary>
        double DisplaySnrDb => SnrDb;
        /// <summary>True when this slot measures from data arriving now.</summary>
        bool MeasureFresh => true;
        /// <summary>Raw and plain texts with their totals in one snapshot. By default both
        /// are the visible text.</summary>
        (string Raw, long RawTotal, string Plain, long PlainTotal) Texts
        {
            get
            {
                // Reading the tuple once keeps text and total from the same snapshot. The raw and
                // plain halves are then identical.
                var (text, total) = TextWithTotal;
                return (text, total, text, total);
            }
        }
        /// <summary>Throw away signal-derived adaptation while keeping the decoded text and
        /// the user's settings. Does nothing by default.</summary>
        void Reprime(System.ReadOnlySpan<float> histRe, System.ReadOnlySpan<float> histIm) { }
        /// <summary>Reprime that may also replace the text; by default the same as
        /// Reprime.</summary>
        void Reprime(System.ReadOnlySpan<float> histRe, System.ReadOnlySpan<float> histIm,
                     bool correct) => Reprime(histRe, histIm);
        /// <summary>True by default.</summary>
        bool Corrected => true;
        /// <summary>Offsets of neighbouring signals; ignored by default.</summary>
        void SetNeighbours(System.Collections.Generic.IReadOnlyList<double> offsetsHz) { }
        /// <summary>Per-call quality of decoded callsigns, or null when the decoder has
        /// none.</summary>
        System.Collections.Generic.IReadOnlyDictionary<string, double> CallQuality => null;
        /// <summary>
        /// This default goes through TextWithTotal, so it builds the visible text just to read the
        /// count. Override it where that costs.
        /// </summary>
        long TextTotal => TextWithTotal.Total;
        /// <summary>Per-character strengths of the last word, or null when the decoder
        /// keeps none.</summary>
        double[] LastWordCharQ => null;
        /// <summary>
        /// Both stay false unless an implementation overrides them.
        /// </summary>
        bool NeedsReprime => false;
        bool InCallMode => false;
    }
}
