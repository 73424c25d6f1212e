/*
 * Defines the seam between Rsp1Source and the SDRplay API. A transport interface covers opening,
 * listing and selecting devices, preparing, streaming and live settings. The file also holds the
 * model and AGC enums and the I/Q callback delegate.
 */
using System;
using System.Collections.Generic;

namespace DaldeLia.Core.Sources;

internal delegate void Rsp1IqHandler(ReadOnlySpan<short> xi, ReadOnlySpan<short> xq, bool reset);

public enum Rsp1Model : byte
{
    Rsp1 = 1,
    Rsp1B = 6,
    Rsp1A = 255,
}

public enum SdrPlayAgc
{
    Off = 0,
    Hz100 = 1,
    Hz50 = 2,
    Hz5 = 3,
}

/// <summary>One device the API lists: its index in that list (for Select), serial and model.</summary>
internal sealed record Rsp1DeviceInfo(int Index, string Serial, Rsp1Model Model);

internal interface IRsp1Transport
{
    string Version { get; }
    int Version100 { get; }
    string VersionWarning { get; }
    void Open();
    void Close();
    IReadOnlyList<Rsp1DeviceInfo> Devices();
    void Select(int index);
    void Release();
    void Prepare(Rsp1Model model, double rfHz, Rsp1Options options);
    void Start(Rsp1IqHandler onIq, Action<int> onEvent);
    void StopStream();
    void SetFrequency(double rfHz);
    void SetGain(int gainReduction, int lnaState);
    void SetAgc(SdrPlayAgc agc, int setPointDbfs);
    /// <summary>
    /// The three changed flags tell which of the values differ from the previous settings.
    /// </summary>
    void SetRsp1aOptions(bool rfNotch, bool dabNotch, bool biasT, bool notchChanged, bool dabChanged, bool biasChanged);
}
