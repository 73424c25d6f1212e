/*
 * Declares rig operating modes, the CW mode and display choices, a retired model number and a
 * global ParagonDirect switch. Also declares two disposable interfaces for a byte link and a
 * watched process.
 */
using System;

namespace DaldeLia.Core.Rig;

public enum RigOpMode
{
    Unknown = 0, CW = 1, CWR = 2, USB = 3, LSB = 4, AM = 5, FM = 6, RTTY = 7, Data = 8
}

public static class RetiredRigModels
{
    public const int Tt585 = 16009;
}

public static class RigFeatures
{
    /// <summary>
    /// A mutable static shared across the whole process; it starts false.
    /// </summary>
    public static bool ParagonDirect = false;
}

public enum RigCwMode
{
    Unchanged,
    CW,
    CWR,
}

public enum CwDisplayConvention
{
    Traeger = 0,
    Bfo = 1,
}

public interface IParagonLink : IDisposable
{
    void Open();
    bool IsOpen { get; }
    void Write(byte b);
    int Read(byte[] buf, int offset, int count, int timeoutMs);
    void DiscardInput();
}

public interface IWatchedProcess : IDisposable
{
    bool HasExited { get; }
    int? ExitCode { get; }
    string LastError { get; }
    void Kill();
}
