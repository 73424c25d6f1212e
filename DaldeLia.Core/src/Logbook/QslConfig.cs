/*
 * Enumerates the QSL upload services, the extra QSO field kinds and the upload states.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLia.Core.Logbook;

public enum QslService { Lotw, ClubLog, Eqsl, Qrz, HamQth }

public enum QsoExtraKind { None, Dok, State }

public enum UploadState
{
    Never,
    Requested,
    Ok,
    Error,
    Confirmed,
}
