using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>One recorded row of decoded text (committed and grey pending parts), drawn later by
/// the text layer. A class: the recorded op keeps it by reference.</summary>
public sealed class RowTextOp
{
    public int Key, CEnd, PEnd, X0, Top, TextRight, LineH;
    public string Vis = "";
    public (int Start, int End)[] GreyVis = Array.Empty<(int, int)>();
    public Color TextCol, RowBg;
    public float Cw, CharWidth;
    public IReadOnlyDictionary<string, string>? Status;
    public ScpDatabase? Scp;
    public FontKey TextFont, TextFontBold;
}
