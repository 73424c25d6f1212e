using SD = System.Drawing;
using System.Collections.Generic;
using DaldeLia.Core.Display;

namespace DaldeLia.App;

/// <summary>
/// One text-layer bitmap update: the base render's recording, the geometry
/// it was drawn for, and the hit rectangles the canvas's hit test uses.
/// The render thread records into it, the worker executes it, the UI draws it.
/// The back bitmap is reused (<see cref="Reset"/> clears
/// the recording, not the bitmap).
/// </summary>
sealed class TextFrame
{
    /// <summary>The ops + rows the base render recorded this pass</summary>
    public readonly TextOps Ops = new();

    /// <summary>Snapshot row strips (snapshot order) for base hit testing</summary>
    public readonly List<(SD.RectangleF R, DisplayRow Row)> Hit = new();

    /// <summary>The call string's extent per row, for call hit testing</summary>
    public readonly List<(SD.RectangleF R, DisplayRow Row, string Call)>
        CallHit = new();

    /// <summary>Marker hit zones of rows, snapshot order</summary>
    public readonly List<(SD.RectangleF R, DisplayRow Row)>
        MarkHit = new();

    /// <summary>Per-word hit zones for compound calls, snapshot order</summary>
    public readonly List<(SD.RectangleF R, DisplayRow Row, int Idx, string Call)>
        WordHit = new();

    /// <summary>Per-RTTY-overlay text-column hit zones, snapshot order</summary>
    public readonly List<(SD.RectangleF R, CallEntry E)> RttyHit = new();

    /// <summary>Per-channel RTTY text hit zones</summary>
    public readonly List<(SD.RectangleF R, DaldeLia.Core.Rtty.RttyChannelSnapshot Snap, string Call)> RttyTextHit = new();

    /// <summary>The connector endpoints with their line colours</summary>
    public readonly List<(int Idx, float X, float Y, SD.Color LineColor)>
        Leaders = new();

    /// <summary>The label placement list; cleared on <see cref="Reset"/></summary>
    public readonly List<LabelPlacement> Placements = new();

    /// <summary>The worker's clock for this generation</summary>
    public long Seq;

    /// <summary>The geometry at capture time</summary>
    public TextGeo Geo;

    /// <summary>The background the base render cleared to</summary>
    public SD.Color Back;

    /// <summary>This generation's replayed text bitmap (recycled with the frame)</summary>
    public SD.Bitmap Bmp;

    /// <summary>X of the center marker line, or NaN</summary>
    public float MarkL = float.NaN;

    /// <summary>The record/replay failed</summary>
    public bool Failed;

    /// <summary>Backpressure drop: the principal context must draw the last complete surface directly</summary>
    public bool Sync;

    /// <summary>Diagnostics clock when the presentation task completed; 0 for a sync drop</summary>
    public long RecordedTicks;

    /// <summary>Replay cost for this exact frame</summary>
    public double ExecMs;
    /// <summary>Row strips reused this frame</summary>
    public int CacheHits;
    /// <summary>Row strips rebuilt this frame</summary>
    public int CacheMisses;

    /// <summary>Clear for a new pass (lists reused; the back bitmap is reused).</summary>
    public void Reset()
    {
        // This clears the recording but keeps the font key cache, subject to its size bound.
        this.Ops.Reset();
        this.Hit.Clear();
        this.CallHit.Clear();
        this.MarkHit.Clear();
        this.WordHit.Clear();
        this.RttyHit.Clear();
        this.RttyTextHit.Clear();
        this.Leaders.Clear();
        this.Placements.Clear();
        // NaN means no center marker line this pass.
        this.MarkL = float.NaN;
        // A recycled frame must not carry the previous generation's failed or dropped outcome.
        this.Failed = this.Sync = false;
        // Seq, Geo, Back, RecordedTicks and Bmp are left alone here. The bitmap is kept so Execute
        // can reuse it when the size still matches.
        this.ExecMs = 0;
        this.CacheHits = this.CacheMisses = 0;
    }

    /// <summary>
    /// Replaces this frame's placements with a copy of the contents of
    /// <paramref name="src"/> and returns them.
    /// </summary>
    public IReadOnlyList<LabelPlacement> SetPlacements(
        List<LabelPlacement> src)
    {
        // This copies rather than aliases, so the caller may keep reusing src. The returned list
        // is this frame's own and changes on the next Reset or SetPlacements.
        this.Placements.Clear();
        this.Placements.AddRange(src);
        return this.Placements;
    }
}
