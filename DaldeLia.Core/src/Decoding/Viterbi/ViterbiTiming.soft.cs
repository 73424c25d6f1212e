namespace DaldeLia.Core.Decoding.Viterbi;

using System;

public sealed partial class ViterbiTiming
{
    /// <summary>
    /// Fills the soft word (_sw.Mark/_sw.Gap/_sw.N) from the level frames f0..f1 of a word that
    /// the beam decoded as <paramref name="text"/>: frames are cut into on/off runs at half the
    /// tone level, each mark gets the LLR of its duration against the dit/dah midpoint and each
    /// gap the LLR against the element/character-gap midpoint, signed by the decoded pattern.
    /// False when the frames are gone, the word has unknown characters, or the runs do not match
    /// the decoded element count.
    /// </summary>
    bool FillSoft(string text, long f0, long f1)
    {
        _sw.N = 0;
        if (!FrameMode || f1 <= f0 || f0 < Math.Max(0, _frameIdx - FrameBuf + 1) || f1 > _frameIdx) return false;
        var pat = new System.Text.StringBuilder(32);
        var ends = new System.Collections.Generic.List<int>();
        foreach (var c in text)
        {
            var p = WordSoft.PatternOf(c);
            if (p == null) return false;
            pat.Append(p);
            ends.Add(pat.Length - 1);
        }
        int n = pat.Length;
        if (n == 0 || n > WordSoft.MaxElements) return false;

        int len = (int)(f1 - f0);
        var on = new bool[len];
        for (var i = 0; i < len; i++) on[i] = _frames[(f0 + i) % FrameBuf] > 0.5 * _mu1;
        // Single-frame runs are too short for an element (MinFrames); they join their neighbours.
        for (var i = 1; i + 1 < len; i++)
            if (on[i] != on[i - 1] && on[i] != on[i + 1]) on[i] = on[i - 1];

        double markThr = Math.Exp(0.5 * (Mean(KDit) + Mean(KDah)));
        double gapThr = Math.Exp(0.5 * (Mean(KEg) + Mean(KCg)));
        int e = 0, run = 0;
        bool cur = false, seen = false;
        for (var i = 0; i <= len; i++)
        {
            bool v = i < len && on[i];
            if (i < len && v == cur) { run++; continue; }
            double ms = run * FrameMs;
            if (cur)
            {
                if (e >= n) return false;
                _sw.Mark[e] = WordSoft.Llr(ms, markThr, pat[e] == '-');
                e++;
                seen = true;
            }
            else if (seen && i < len)
            {
                // A gap between two marks: positive when it ends a character.
                if (e >= n) return false;
                _sw.Gap[e - 1] = WordSoft.Llr(ms, gapThr, ends.Contains(e - 1));
            }
            cur = v; run = 1;
        }
        if (e != n) return false;
        _sw.Gap[n - 1] = 0;
        _sw.N = n;
        return true;
    }
}
