/*
 * Declares QsoSource, the origins a logged field value can have, with Empty as the zero default.
 * Also declares QsoField, the fields of one QSO.
 */
using System.Collections.Generic;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Logbook;

public enum QsoSource
{
    Empty = 0,
    List,
    Skimmer,
    Click,
    Rig,
    Channel,
    Frequency,
    Suggestion,
    Qrz,
    HamQth,
    Hand,
    Save,
    Fixed,
    Input,
    TrxTarget,
    Now,
    Cty,
}

public enum QsoField
{
    Call, StartUtc, EndUtc, Freq, Band, Mode,
    RstSent, RstRcvd, Name, Qth, Locator, Dok, Comment, State, Dxcc
}
