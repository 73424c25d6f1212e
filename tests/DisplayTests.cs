using DaldeLia.Core.Rtty.Ita2;
using Xunit;

namespace DaldeLia.Tests;

public class DisplayTests
{
    [Fact]
    public void Ita2DecodesLettersAndFiguresAcrossShifts()
    {
        // R Y space FIGS 7 3 LTRS K, first bit received = least significant bit.
        int[] codes = { 0b01010, 0b10101, 0b00100, 0b11011, 0b00111, 0b00001, 0b11111, 0b01111 };
        var d = new Decoder();
        var text = new string(codes.Select(d.Decode).Where(c => c != '\0').ToArray());
        Assert.Equal("RY 73K", text);
        Assert.Equal('\0', new Decoder().Decode(0));
    }
}
