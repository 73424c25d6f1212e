namespace DaldeLia.Core.Rtty.Ita2;

/// <summary>5-bit ITA2 (Baudot) to text, first bit received = least significant bit. Keeps the
/// letters/figures shift; figures follow the US teleprinter set used on the amateur bands
/// (bell on S, '$' on D). Shift codes and NUL return '\0'.</summary>
public sealed class Decoder
{
    const int Ltrs = 31, Figs = 27;

    const string Letters = "\0E\nA SIU\rDRJNFCKTZLWHYPQOBG\0MXV\0";
    const string Figures = "\03\n- \a87\r$4',!:(5\")2#6019?&\0./;\0";

    bool _figs;

    public char Decode(int code5)
    {
        code5 &= 31;
        if (code5 == Ltrs) { _figs = false; return '\0'; }
        if (code5 == Figs) { _figs = true; return '\0'; }
        return (_figs ? Figures : Letters)[code5];
    }
}
