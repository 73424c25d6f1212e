/*
 * Tests for DisplayTextStore, which turns channel snapshots into display rows, and for CallList,
 * which collects the calls confirmed in those rows. Each test calls Update with snapshots and a
 * time in seconds, then checks the rows' text, call, CQ flag, active state and removal. The text
 * of a row is placed by each snapshot's TextTotal, which counts all text so far, so a snapshot can
 * overlap or skip text that earlier snapshots showed.
 */
using DaldeLia.Core.Decoding;
using DaldeLia.Core.Display;
using Xunit;

namespace DaldeLia.Tests;

public class DisplayStoreTests
{
    /// <summary>
    /// Sets TextTotal to the text's length, so each snapshot claims to hold all text decoded on
    /// that channel so far.
    /// </summary>
    static ChannelSnapshot Snap(int id, double hz, string text) =>
        new(id, hz, 24, 18, false, text, text.Length, 0.9, true);

    [Fact]
    public void TwoSnapshotsOfOneChannelMakeARowWithItsTextAndCall()
    {
        var store = new DisplayTextStore();
        store.Update(new[] { Snap(3, 700, "CQ DE DL1ABC ") }, 10);
        // The call appears twice only in this second text, and CallSec is expected to be 11, the
        // time of this update.
        store.Update(new[] { Snap(3, 702, "CQ DE DL1ABC DL1ABC K ") }, 11);
        var r = Assert.Single(store.Rows);
        Assert.Equal(3, r.Key);
        Assert.Equal("CQ DE DL1ABC DL1ABC K ", r.Committed);
        Assert.Equal("DL1ABC", r.Call);
        Assert.True(r.Cq);
        Assert.Equal(11, r.CallSec);
    }

    [Fact]
    public void CallListTakesTheConfirmedCallsOfTheRows()
    {
        var store = new DisplayTextStore();
        var list = new CallList();
        var t0 = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        // The call on channel 1 is read twice in one text, while channel 2's call is read only
        // once, so only one entry is expected.
        var snaps = new[] { Snap(1, 600, "CQ CQ DE DL1ABC DL1ABC K "), Snap(2, 900, "TU 5NN 73 DE OK2XQ ") };
        store.Update(snaps, 100);
        list.Update(store.Rows, t0, 100);
        var e = Assert.Single(list.Entries);
        Assert.Equal("DL1ABC", e.Call);
        Assert.True(e.Cq);
        Assert.Equal(600, e.FrequencyHz);
    }

    [Fact]
    public void OneReadOfAnUnknownCallIsNoCallYet()
    {
        var store = new DisplayTextStore();
        store.Update(new[] { Snap(1, 500, "TU 5NN OK2XQ ") }, 1);
        Assert.Null(store.Rows[0].Call);
        // A second read of the same call in the text turns the row's Call from null into that
        // call.
        store.Update(new[] { Snap(1, 500, "TU 5NN OK2XQ OK2XQ ") }, 2);
        Assert.Equal("OK2XQ", store.Rows[0].Call);
    }

    [Fact]
    public void AHiddenLaneShowsItsEarlierTextOnceVisible()
    {
        var store = new DisplayTextStore();
        // Empty text with a TextTotal of 9 yields an empty row, because text that has never been
        // shown cannot be filled in.
        store.Update(new[] { new ChannelSnapshot(4, 800, 20, 10, true, "", 9, 0.5, false) }, 1);
        Assert.Equal("", store.Rows[0].Committed);
        store.Update(new[] { Snap(4, 800, "RST 5NN ") with { TextTotal = 9, Text = "RST 5NN T" } }, 2);
        Assert.Equal("RST 5NN T", store.Rows[0].Committed);
        store.Update(new[] { new ChannelSnapshot(4, 800, 20, 10, false, "", 14, 0.5, false) }, 3);
        // This text ends at TextTotal 17 and is 10 characters long, so it starts at position 7. It
        // replaces the "T" kept from position 7 and yields "RST 5NN" followed by " TU 73 GL ".
        store.Update(new[] { Snap(4, 800, " TU 73 GL ") with { TextTotal = 17 } }, 4);
        Assert.Equal("RST 5NN TU 73 GL ", store.Rows[0].Committed);
    }

    [Fact]
    public void AnEndedLaneIsKeptForHoldSecThenRemoved()
    {
        var store = new DisplayTextStore { HoldSec = 5 };
        var removed = new List<int>();
        store.RowRemoved += r => removed.Add(r.Key);
        store.Update(new[] { Snap(7, 900, "TEST ") }, 0);
        // Four seconds after the channel was last seen is within HoldSec 5, so the row stays,
        // marked inactive.
        store.Update(Array.Empty<ChannelSnapshot>(), 4);
        Assert.False(store.Rows[0].Active);
        Assert.Empty(removed);
        // Six seconds is past HoldSec, so the row is dropped and RowRemoved fires once with its
        // key.
        store.Update(Array.Empty<ChannelSnapshot>(), 6);
        Assert.Empty(store.Rows);
        Assert.Equal(new[] { 7 }, removed);
    }

    [Fact]
    public void AfterClearTextARowShowsOnlyTheTextDecodedAfterTheClear()
    {
        var store = new DisplayTextStore();
        var before = Snap(2, 700, "CQ DE DL1ABC ") with { Pending = "DL1A" };
        store.Update(new[] { before }, 1);
        // Clear records the count of 13 characters of text seen so far for key 2. Text up to that
        // count, including the pending "DL1A", stays hidden afterwards.
        store.Clear(new Dictionary<int, long> { [2] = before.TextTotal });   // as MainForm's Clear text notes it
        store.Update(new[] { before }, 2);
        Assert.Equal("", Assert.Single(store.Rows).Committed + store.Rows[0].Pending);
        // TextTotal is now 22, so only characters 13 to 21 show: "DL1ABC K ".
        store.Update(new[] { Snap(2, 700, "CQ DE DL1ABC DL1ABC K ") }, 3);
        Assert.Equal("DL1ABC K ", store.Rows[0].Committed);
    }
}
