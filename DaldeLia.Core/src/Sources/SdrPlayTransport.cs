/*
 * Loads the SDRplay native library, binds its cdecl exports to delegates and drives an RSP1-family
 * receiver through them. Calls follow an order: Open binds, opens the API and judges its version;
 * Devices fills an unmanaged device array; Select picks one entry and fetches its parameter block;
 * Prepare writes tuning, gain and AGC into that block; Start gives stream and event callbacks to
 * Init; the Set methods change fields and push them with Update while streaming. StopStream,
 * Release and Close undo these steps. Parameters are written through raw pointers into API memory,
 * so the struct layout is checked in Open and again in Select.
 */
using System.Runtime.InteropServices;
using System.Text;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Sources;

/// <summary>Opens the SDRplay API (3.15 ABI) via FFI. Used directly by the source.</summary>
internal sealed class SdrPlayTransport : IRsp1Transport
{
    // ---- SDRplay API values ---------------------------------------------------
    private const int TunerA = 1;
    /// <summary>
    /// Event id that OnEvent answers with an overload acknowledgement.
    /// </summary>
    private const int EventPowerOverloadChange = 1;
    /// <summary>
    /// Reason flags passed to sdrplay_api_Update; each setter sends only the flag for the fields it
    /// changed.
    /// </summary>
    private const int UpdateRsp1aBiasT = 0x10;
    private const int UpdateRsp1aRfNotch = 0x20;
    private const int UpdateRsp1aDabNotch = 0x40;
    private const int UpdateTunerGr = 0x8000;
    private const int UpdateTunerFrequency = 0x20000;
    private const int UpdateCtrlAgc = 0x1000000;
    private const int UpdateCtrlOverloadAck = 0x4000000;
    private const int UpdateExt1None = 0;
    /// <summary>
    /// Upper bound for the scan in SerialOf, so a serial buffer without a terminating zero is not
    /// read past this count.
    /// </summary>
    private const int MaxSerialLength = 64;
    /// <summary>
    /// Capacity of the array Devices allocates; a larger count from the API is capped to this.
    /// </summary>
    private const int MaxDevices = 16;

    public string Version { get; private set; } = "";
    /// <summary>
    /// Version scaled by 100, the form used by SdrPlayLayout.Judge and the too-old exception.
    /// </summary>
    public int Version100 { get; private set; }

    /// <summary>Warning text if an older, but accepted API version is running.</summary>
    public string? VersionWarning { get; private set; }

    /// <summary>
    /// Not reset by Close, so a later Open reuses the loaded library instead of loading it again.
    /// </summary>
    private nint _lib;
    /// <summary>
    /// Allocated in Devices and freed in Close; entries are passed by pointer to SelectDevice and
    /// ReleaseDevice.
    /// </summary>
    private unsafe SdrPlayLayout.DeviceT* _devs;
    /// <summary>
    /// Valid entries from the last Devices call; Select rejects indexes at or beyond it.
    /// </summary>
    private int _count;
    private readonly List<Rsp1DeviceInfo> _list = new();

    /// <summary>
    /// Null until Select accepts a block that passes the plausibility check; Prepare refuses to run
    /// without it.
    /// </summary>
    private unsafe SdrPlayLayout.DeviceParamsT* _params;
    /// <summary>
    /// Index of the selected entry in _devs, or -1; Handle and Release read it.
    /// </summary>
    private int _chosen = -1;

    /// <summary>
    /// True between a successful Init and StopStream. Update does nothing while it is false, so
    /// setters called before Start only change the parameter block.
    /// </summary>
    private bool _streaming;
    /// <summary>
    /// Lets Close call sdrplay_api_Close only once per successful open.
    /// </summary>
    private bool _apiOpen;
    /// <summary>
    /// The callback delegates are kept in fields so they stay reachable while native code holds
    /// their function pointers.
    /// </summary>
    private StreamNative? _stream;
    private EventNative? _event;
    private Rsp1IqHandler? _onIq;
    private Action<int>? _onEvent;

    /// <summary>
    /// Filled by Bind; each stays null until Open has run.
    /// </summary>
    private OpenFn? _open;
    private CloseFn? _close;
    private VersionFn? _version;
    private LockFn? _lock, _unlock;
    private GetFn? _get;
    private SelectFn? _select, _release;
    private ErrorFn? _error;
    private ParamsFn? _getParams;
    private InitFn? _init;
    private UninitFn? _uninit;
    private UpdateFn? _update;

    /// <summary>
    /// Any failure after the API is open, including a refused version, runs Close before
    /// rethrowing, so a failed Open does not leave the API open.
    /// </summary>
    public void Open()
    {
        // Verify returns a mismatch description or null; it runs before any native call.
        string? bad = SdrPlayLayout.Verify();
        if (bad is not null)
            throw new IOException(
                $"Internal error: SDRplay memory layout differs from API 3.15 ({bad}). RSP1 is not opened.");

        if (_lib == nint.Zero)
            _lib = SdrPlayLocator.Load(out _);
        Bind();

        Check(_open!(), "Open");
        _apiOpen = true;

        try
        {
            float v = 0;
            Check(_version!(ref v), "ApiVersion");
            // The float version from the API is turned into the integer form so Judge and the
            // messages can use it.
            Version100 = SdrPlayLayout.Version100(v);
            Version = SdrPlayLayout.VersionText(Version100);

            VersionWarning = null;
            // Refuse throws the too-old exception; Warning continues but sets VersionWarning; any
            // other verdict leaves the warning null.
            switch (SdrPlayLayout.Judge(Version100))
            {
                case SdrPlayLayout.VersionVerdict.Refuse:
                    throw new SdrPlayApiTooOldException(Version100);
                case SdrPlayLayout.VersionVerdict.Warning:
                    VersionWarning = "Note: DaldeLia is checked against SDRplay API 3.15; "
                        + $"{Version} is used after a plausibility check.";
                    break;
            }
        }
        catch
        {
            Close();
            throw;
        }
    }

    /// <summary>
    /// Can be called more than once. The library handle and bound delegates stay in place for a
    /// later Open.
    /// </summary>
    public unsafe void Close()
    {
        if (_devs != null)
        {
            Marshal.FreeHGlobal((nint)_devs);
            _devs = null;
        }
        _count = 0;
        _chosen = -1;
        // The parameter block belongs to the API, so the pointer is only dropped, not freed.
        _params = null;
        if (_apiOpen && _close != null)
        {
            _apiOpen = false;
            _close();
        }
    }

    /// <summary>Lists the attached devices (under the API lock) into memory this transport owns
    /// and returns the RSP1 models among them.</summary>
    public unsafe IReadOnlyList<Rsp1DeviceInfo> Devices()
    {
        // Allocated once and reused by later calls until Close frees it.
        if (_devs == null)
            _devs = (SdrPlayLayout.DeviceT*)Marshal.AllocHGlobal(MaxDevices * sizeof(SdrPlayLayout.DeviceT));
        uint n = 0;
        // GetDevices runs under the device API lock; the finally unlocks even when Check throws.
        Check(_lock!(), "LockDeviceApi");
        try { Check(_get!(_devs, ref n, MaxDevices), "GetDevices"); }
        finally { _unlock!(); }
        // Keeps the loop below within the MaxDevices entries that were allocated.
        _count = (int)Math.Min(n, MaxDevices);
        _list.Clear();
        // Only hardware versions Rsp1Models accepts are listed, and each keeps its raw array
        // index, which Select expects. If entry 0 is another model and entry 1 an RSP1, the single
        // result carries index 1.
        for (int i = 0; i < _count; i++)
            if (Rsp1Models.IsSupported(_devs[i].HwVer))
                _list.Add(new Rsp1DeviceInfo(i, SerialOf(_devs[i].SerNo), (Rsp1Model)_devs[i].HwVer));
        // ToArray returns a copy, so results already handed out do not change when the next call
        // clears _list.
        return _list.ToArray();
    }

    public unsafe void Select(int index)
    {
        if (index < 0 || index >= _count)
            throw new ArgumentOutOfRangeException(nameof(index));

        // SelectDevice under the global API lock.
        Check(_lock!(), "LockDeviceApi");
        try
        {
            // The tuner field is written into the array entry that SelectDevice receives by
            // pointer.
            _devs[index].Tuner = TunerA;
            Check(_select!(&_devs[index]), "SelectDevice");
            // Set inside the lock once SelectDevice succeeds, so Release can undo the selection
            // even if the parameter steps below throw.
            _chosen = index;
        }
        finally { _unlock!(); }

        SdrPlayLayout.DeviceParamsT* dp = null;
        Check(_getParams!(_devs[index].Dev, &dp), "GetDeviceParams");
        if (dp == null || dp->RxChannelA == IntPtr.Zero)
            throw new IOException("SDRplay API returned no device parameters.");

        // Parameters are only written if they match the checked memory layout.
        string? why = SdrPlayLayout.CheckPlausible(
            (SdrPlayLayout.DevParamsHead*)dp->DevParams,
            (SdrPlayLayout.RxChannelHead*)dp->RxChannelA);
        if (why != null)
            throw new IOException(
                $"SDRplay API {Version}: device parameters do not match the checked memory layout 3.15 ({why}). " +
                $"For safety, nothing is written. Please install SDRplay API 3.15.");
        // The pointer is stored only after the check passes, so the setters never write into an
        // unchecked block.
        _params = dp;
    }

    public unsafe void Release()
    {
        // Returns if nothing is selected or the array is freed; _chosen is cleared before the
        // native call, so a second Release does nothing.
        if (_chosen < 0 || _devs == null) return;
        int i = _chosen;
        _chosen = -1;
        _release!(&_devs[i]);
    }

    /// <summary>
    /// These accessors dereference _params and _chosen without checks and are only valid after a
    /// successful Select.
    /// </summary>
    private unsafe SdrPlayLayout.RxChannelHead* Rx => (SdrPlayLayout.RxChannelHead*)_params->RxChannelA;
    private unsafe SdrPlayLayout.DevParamsHead* Dev => (SdrPlayLayout.DevParamsHead*)_params->DevParams;
    private unsafe nint Handle => _devs[_chosen].Dev;

    /// <summary>
    /// Writes the whole receive configuration into the block and calls no Update, so these values
    /// are in place before Init.
    /// </summary>
    public unsafe void Prepare(Rsp1Model model, double rfHz, Rsp1Options o)
    {
        if (_params == null) throw new InvalidOperationException("No device selected.");
        var rx = Rx;

        // 2 MHz sample rate, no decimation.
        if (Dev != null)
            Dev->FsFreq.FsHz = 2e6;

        rx->TunerParams.BwType = 200;   // 200 kHz
        rx->TunerParams.IfType = 0;     // zero IF
        rx->TunerParams.LoMode = 1;     // automatic
        // The minimum gain reduction is fixed at 20; the requested reduction and LNA state come
        // from the options.
        rx->TunerParams.Gain.MinGr = 20;
        rx->TunerParams.Gain.GRdB = o.GainReduction;
        rx->TunerParams.Gain.LnaState = (byte)o.LnaState;
        rx->TunerParams.RfFreq.RfHz = rfHz;

        // Decimation off with factor 1 keeps the full 2 MHz rate written above.
        rx->CtrlParams.Decimation.Enable = 0;
        rx->CtrlParams.Decimation.DecimationFactor = 1;

        WriteAgc(rx, o.Agc, o.AgcSetPointDbfs);

        // Only models with these features get them; the notches live in the device block, bias-T
        // in the channel block.
        if (Rsp1Models.HasNotchAndBiasT(model))
        {
            if (Dev != null)
            {
                Dev->Rsp1aParams.RfNotchEnable = (byte)(o.RfNotch ? 1 : 0);
                Dev->Rsp1aParams.RfDabNotchEnable = (byte)(o.DabNotch ? 1 : 0);
            }
            rx->Rsp1aTunerParams.BiasTEnable = (byte)(o.BiasT ? 1 : 0);
        }
    }

    /// <summary>
    /// Used by Prepare and SetAgc. The set point is clamped to -72..-20 dBFS, so -80 becomes -72
    /// and -10 becomes -20; the four timing fields are all written as zero.
    /// </summary>
    private static unsafe void WriteAgc(
        SdrPlayLayout.RxChannelHead* rx, SdrPlayAgc agc, int setPoint)
    {
        rx->CtrlParams.Agc.Enable = (int)agc;
        rx->CtrlParams.Agc.SetPointDbfs = Math.Clamp(setPoint, -72, -20);
        rx->CtrlParams.Agc.AttackMs = 0;
        rx->CtrlParams.Agc.DecayMs = 0;
        rx->CtrlParams.Agc.DecayDelayMs = 0;
        rx->CtrlParams.Agc.DecayThresholdDb = 0;
    }

    /// <summary>
    /// The same stream delegate is registered for both streams, and Init gets a zero context.
    /// _streaming is set only after Init succeeds, so a failed Init leaves Update disabled.
    /// </summary>
    public unsafe void Start(Rsp1IqHandler onIq, Action<int>? onEvent)
    {
        _onIq = onIq;
        _onEvent = onEvent;
        _stream = OnStream;
        _event = OnEvent;

        var cb = new SdrPlayLayout.CallbackFnsT
        {
            StreamA = Marshal.GetFunctionPointerForDelegate(_stream),
            StreamB = Marshal.GetFunctionPointerForDelegate(_stream),
            Event = Marshal.GetFunctionPointerForDelegate(_event),
        };

        Check(_init!(Handle, &cb, 0), "Init");
        _streaming = true;
    }

    /// <summary>
    /// _streaming is cleared before Uninit and errors are only logged, so a repeated call returns
    /// at once even if Uninit failed.
    /// </summary>
    public void StopStream()
    {
        if (!_streaming) return;
        _streaming = false;
        int e = _uninit!(Handle);
        if (e != 0)
            ZbLog.Info("RSP1", $"sdrplay_api_Uninit: error {e}");
    }

    /// <summary>
    /// Before Start the field write alone is kept, because Update returns while not streaming.
    /// </summary>
    public unsafe void SetFrequency(double rfHz)
    {
        Rx->TunerParams.RfFreq.RfHz = rfHz;
        Update(UpdateTunerFrequency, "Frequency");
    }

    public unsafe void SetGain(int gainReduction, int lnaState)
    {
        var rx = Rx;
        rx->TunerParams.Gain.GRdB = gainReduction;
        rx->TunerParams.Gain.LnaState = (byte)lnaState;
        Update(UpdateTunerGr, "Gain");
    }

    public unsafe void SetAgc(SdrPlayAgc agc, int setPointDbfs)
    {
        WriteAgc(Rx, agc, setPointDbfs);
        Update(UpdateCtrlAgc, "AGC");
    }

    /// <summary>
    /// Each option is written and pushed only when its changed flag is set, one Update per option;
    /// both notches are skipped when the device block pointer is null.
    /// </summary>
    public unsafe void SetRsp1aOptions(
        bool rfNotch, bool dabNotch, bool biasT,
        bool notchChanged, bool dabChanged, bool biasChanged)
    {
        if (Dev != null)
        {
            if (notchChanged)
            {
                Dev->Rsp1aParams.RfNotchEnable = (byte)(rfNotch ? 1 : 0);
                Update(UpdateRsp1aRfNotch, "RF-Notch");
            }
            if (dabChanged)
            {
                Dev->Rsp1aParams.RfDabNotchEnable = (byte)(dabNotch ? 1 : 0);
                Update(UpdateRsp1aDabNotch, "DAB-Notch");
            }
        }
        if (biasChanged)
        {
            Rx->Rsp1aTunerParams.BiasTEnable = (byte)(biasT ? 1 : 0);
            Update(UpdateRsp1aBiasT, "Bias-T");
        }
    }

    /// <summary>
    /// Always targets tuner A with no extended flags; Check turns a nonzero result into an
    /// IOException.
    /// </summary>
    private void Update(int reason, string what)
    {
        if (!_streaming) return;
        Check(_update!(Handle, TunerA, reason, UpdateExt1None), what);
    }

    // ---- callbacks from the API ------------------------------------------------

    private unsafe void OnStream(short* xi, short* xq, nint streamParams, uint numSamples,
        uint reset, nint ctx)
    {
        // Empty or null buffers are dropped before spans are built over them.
        if (numSamples == 0 || xi == null || xq == null) return;
        int n = (int)numSamples;
        try
        {
            // The spans wrap the native buffers without copying; handler exceptions are logged so
            // they do not reach the native caller.
            _onIq?.Invoke(new ReadOnlySpan<short>(xi, n), new ReadOnlySpan<short>(xq, n), reset != 0);
        }
        catch (Exception ex) { ZbLog.Ignored("Rsp1.Callback", ex); }
    }

    private void OnEvent(int eventId, int tuner, nint eventParams, nint ctx)
    {
        try
        {
            // Acknowledge a power overload change while streaming.
            if (eventId == EventPowerOverloadChange && _streaming)
                _update!(Handle, tuner, UpdateCtrlOverloadAck, UpdateExt1None);
            _onEvent?.Invoke(eventId);
        }
        catch (Exception ex) { ZbLog.Ignored("Rsp1.Event", ex); }
    }

    // ---- FFI helper ----------------------------------------------------------

    private static unsafe string SerialOf(byte* raw)
    {
        // Counts bytes up to the first zero or MaxSerialLength, whichever comes first, and decodes
        // them as ASCII.
        int n = 0;
        while (n < MaxSerialLength && raw[n] != 0) n++;
        return Encoding.ASCII.GetString(raw, n);
    }

    /// <summary>
    /// Zero is success. Otherwise the text from GetErrorString is used when there is any, else the
    /// code: Check(3, "Init") with no text throws "SDRplay API Init: error 3.".
    /// </summary>
    private void Check(int err, string what)
    {
        if (err == 0) return;
        string msg = "";
        if (_error != null)
        {
            nint p = _error(err);
            if (p != 0) msg = Marshal.PtrToStringAnsi(p) ?? "";
        }
        throw new IOException(string.IsNullOrEmpty(msg)
            ? $"SDRplay API {what}: error {err}."
            : $"SDRplay-API {what}: {msg}.");
    }

    // ---- Binding -------------------------------------------------------------

    private void Bind()
    {
        // Every Open binds all exports again, replacing earlier delegates.
        _open = Get<OpenFn>("sdrplay_api_Open");
        _close = Get<CloseFn>("sdrplay_api_Close");
        _version = Get<VersionFn>("sdrplay_api_ApiVersion");
        _lock = Get<LockFn>("sdrplay_api_LockDeviceApi");
        // Unlock shares the lock signature.
        _unlock = Get<LockFn>("sdrplay_api_UnlockDeviceApi");
        _get = Get<GetFn>("sdrplay_api_GetDevices");
        _select = Get<SelectFn>("sdrplay_api_SelectDevice");
        // ReleaseDevice shares the SelectDevice signature.
        _release = Get<SelectFn>("sdrplay_api_ReleaseDevice");
        _error = Get<ErrorFn>("sdrplay_api_GetErrorString");
        _getParams = Get<ParamsFn>("sdrplay_api_GetDeviceParams");
        _init = Get<InitFn>("sdrplay_api_Init");
        _uninit = Get<UninitFn>("sdrplay_api_Uninit");
        _update = Get<UpdateFn>("sdrplay_api_Update");
    }

    /// <summary>
    /// GetExport throws when a name is missing, so a single missing export makes Bind and thus Open
    /// fail before any API call.
    /// </summary>
    private T Get<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));

    // ---- Function types (cdecl) ------------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int OpenFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CloseFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int VersionFn(ref float version);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int LockFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int GetFn(SdrPlayLayout.DeviceT* devices, ref uint count, uint max);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int SelectFn(SdrPlayLayout.DeviceT* device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ErrorFn(int err);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int ParamsFn(nint dev, SdrPlayLayout.DeviceParamsT** deviceParams);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int InitFn(nint dev, SdrPlayLayout.CallbackFnsT* callbacks, nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int UninitFn(nint dev);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void StreamNative(short* xi, short* xq, nint streamParams, uint numSamples, uint reset, nint ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EventNative(int eventId, int tuner, nint eventParams, nint ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UpdateFn(nint dev, int tuner, int reason, int reasonExt);
}
