using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using Xunit;

namespace DaldeLia.Tests;

public class DisplayStoreTests
{
    static ChannelSnapshot Snap(int id, double hz, string text) =>
        new(id, hz, 24, 18, false, text, text.Length, 0.9, true);

    [Fact]
    public void TwoSnapshotsOfOneChannelMakeARowWithItsTextAndCall()
    {
        var store = new DisplayTextStore();
        store.Update(new[] { Snap(3, 700, "CQ DE DL1ABC ") }, 10);
        store.Update(new[] { Snap(3, 702, "CQ DE DL1ABC DL1ABC K ") }, 11);
        var r = Assert.Single(store.Rows);
        Assert.Equal(3, r.Key);
        Assert.Equal("CQ DE DL1ABC DL1ABC K ", r.Committed);
        Assert.Equal("DL1ABC", r.Call);
        Assert.True(r.Cq);
        Assert.Equal(11, r.CallSec);
    }

    [Fact]
    public void OneReadOfAnUnknownCallIsNoCallYet()
    {
        var store = new DisplayTextStore();
        store.Update(new[] { Snap(1, 500, "TU 5NN OK2XQ ") }, 1);
        Assert.Null(store.Rows[0].Call);
        store.Update(new[] { Snap(1, 500, "TU 5NN OK2XQ OK2XQ ") }, 2);
        Assert.Equal("OK2XQ", store.Rows[0].Call);
    }

    [Fact]
    public void AnEndedLaneIsKeptForHoldSecThenRemoved()
    {
        var store = new DisplayTextStore { HoldSec = 5 };
        var removed = new List<int>();
        store.RowRemoved += r => removed.Add(r.Key);
        store.Update(new[] { Snap(7, 900, "TEST ") }, 0);
        store.Update(Array.Empty<ChannelSnapshot>(), 4);
        Assert.False(store.Rows[0].Active);
        Assert.Empty(removed);
        store.Update(Array.Empty<ChannelSnapshot>(), 6);
        Assert.Empty(store.Rows);
        Assert.Equal(new[] { 7 }, removed);
    }
}
