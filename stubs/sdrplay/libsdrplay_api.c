/* Stand-in for the SDRplay API 3.15 (sdrplay_api.dll / libsdrplay_api.so) with one RSP1 behind it.
 * Neither the proprietary API nor the device is available here. SdrPlayLocator finds this library as
 * libsdrplay_api.so in the program folder (the build copies the libraries of stubs/lib there) or where the
 * environment variable SDRPLAY_API_LIB names it, and SdrPlayTransport binds these functions with dlsym.
 *
 * Only the functions SdrPlayTransport binds, with the API's signatures and the 64-bit structure layout
 * SdrPlayLayout checks (its expected offsets are asserted below): Open, Close, ApiVersion (3.15),
 * LockDeviceApi, UnlockDeviceApi, GetDevices, SelectDevice, ReleaseDevice, GetErrorString,
 * GetDeviceParams, Init, Uninit, Update.
 *
 * The RSP1 (hwVer 1) streams 16-bit I/Q through the stream callback in packets of 1008 samples, paced in
 * real time at the device rate (fsHz, divided by the decimation factor when decimation is enabled). The
 * signal comes from an I/Q WAV (stereo, left I / right Q, 16-bit or float; centre from its LIST/INFO
 * comment "Mitte=<Hz> Hz" or a "ZB_<kHz>kHz" file name), looped, interpolated to the device rate
 * (Kaiser-windowed sinc) and shifted by the difference between the recording's centre and the tuned rfHz.
 * Its level follows the gain: full scale in the recording reaches the A/D at full scale when gain
 * reduction plus LNA reduction (the RSP1's LNA table of the band) is 30 dB. Beyond full scale the A/D
 * clips and a power overload event is raised (detected, later corrected), each awaiting its acknowledge.
 * With AGC on (5, 50 or 100 Hz) the gain reduction follows the signal's RMS level towards the set point
 * (within minGr..59 dB) and each change is reported as a gain change event.
 * Update honours Tuner_Gr (gRdB, LNAstate), Tuner_Frf (rfHz), Ctrl_Agc (enable, setPoint_dBfs) and
 * Ctrl_OverloadMsgAck; the RSP1A/B notch and bias-T reasons are refused with HwVerError (no such
 * hardware on an RSP1).
 *
 * Environment:
 *   SDRPLAY_STUB_IQ      the I/Q WAV; without it (or if it can't be read) no device is listed
 *   SDRPLAY_STUB_LOG     file to which Init, each Update (with the values it took) and Uninit are appended
 *   SDRPLAY_STUB_SERIAL  the device's serial number (default "1600000001")
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <fcntl.h>
#include "../kaiser.h"
#include "../iqwav.h"
#include <unistd.h>
#include <sys/mman.h>
#include <sys/stat.h>

/* ---- API types (64-bit layout) ------------------------------------------------------------------- */

typedef enum {
    sdrplay_api_Success = 0, sdrplay_api_Fail = 1, sdrplay_api_InvalidParam = 2, sdrplay_api_OutOfRange = 3,
    sdrplay_api_HwError = 7, sdrplay_api_AlreadyInitialised = 9, sdrplay_api_NotInitialised = 10,
    sdrplay_api_HwVerError = 12
} sdrplay_api_ErrT;

enum { Update_Rsp1a_BiasTControl = 0x10, Update_Rsp1a_RfNotchControl = 0x20, Update_Rsp1a_RfDabNotchControl = 0x40,
       Update_Tuner_Gr = 0x8000, Update_Tuner_Frf = 0x20000, Update_Ctrl_Agc = 0x1000000,
       Update_Ctrl_OverloadMsgAck = 0x4000000 };
enum { Event_GainChange = 0, Event_PowerOverloadChange = 1 };
enum { Overload_Detected = 0, Overload_Corrected = 1 };

typedef struct { char SerNo[64]; unsigned char hwVer; int tuner; int rspDuoMode; unsigned char valid;
                 double rspDuoSampleFreq; void *dev; } sdrplay_api_DeviceT;

typedef struct { double fsHz; unsigned char syncUpdate, reCal; } sdrplay_api_FsFreqT;
typedef struct { unsigned int sampleNum, period; } sdrplay_api_SyncUpdateT;
typedef struct { unsigned char resetGainUpdate, resetRfUpdate, resetFsUpdate; } sdrplay_api_ResetFlagsT;
typedef struct { unsigned char rfNotchEnable, rfDabNotchEnable; } sdrplay_api_Rsp1aParamsT;
typedef struct {
    double ppm;
    sdrplay_api_FsFreqT fsFreq;
    sdrplay_api_SyncUpdateT syncUpdate;
    sdrplay_api_ResetFlagsT resetFlags;
    int mode;
    unsigned int samplesPerPkt;
    sdrplay_api_Rsp1aParamsT rsp1aParams;
    unsigned char otherModels[32];   /* RSP2/duo/dx parameters: no such hardware here */
} sdrplay_api_DevParamsT;

typedef struct { float curr, max, min; } sdrplay_api_GainValuesT;
typedef struct { int gRdB; unsigned char LNAstate, syncUpdate; int minGr; sdrplay_api_GainValuesT gainVals; } sdrplay_api_GainT;
typedef struct { double rfHz; unsigned char syncUpdate; } sdrplay_api_RfFreqT;
typedef struct { unsigned char dcCal, speedUp; int trackTime, refreshRateTime; } sdrplay_api_DcOffsetTunerT;
typedef struct {
    int bwType, ifType, loMode;
    sdrplay_api_GainT gain;
    sdrplay_api_RfFreqT rfFreq;
    sdrplay_api_DcOffsetTunerT dcOffsetTuner;
} sdrplay_api_TunerParamsT;
typedef struct { unsigned char DCenable, IQenable; } sdrplay_api_DcOffsetT;
typedef struct { unsigned char enable, decimationFactor, wideBandSignal; } sdrplay_api_DecimationT;
typedef struct { int enable, setPoint_dBfs; unsigned short attack_ms, decay_ms, decay_delay_ms, decay_threshold_dB;
                 int syncUpdate; } sdrplay_api_AgcT;
typedef struct { sdrplay_api_DcOffsetT dcOffset; sdrplay_api_DecimationT decimation; sdrplay_api_AgcT agc;
                 int adsbMode; } sdrplay_api_ControlParamsT;
typedef struct {
    sdrplay_api_TunerParamsT tunerParams;
    sdrplay_api_ControlParamsT ctrlParams;
    unsigned char biasTEnable;       /* rsp1aTunerParams */
    unsigned char otherModels[32];   /* RSP2/duo/dx tuner parameters: no such hardware here */
} sdrplay_api_RxChannelParamsT;
typedef struct { sdrplay_api_DevParamsT *devParams; sdrplay_api_RxChannelParamsT *rxChannelA, *rxChannelB; } sdrplay_api_DeviceParamsT;

typedef struct { unsigned int firstSampleNum; int grChanged, rfChanged, fsChanged; unsigned int numSamples; } sdrplay_api_StreamCbParamsT;
typedef union {
    struct { unsigned int gRdB, lnaGRdB; double currGain; } gainParams;
    struct { int powerOverloadChangeType; } powerOverloadParams;
} sdrplay_api_EventParamsT;
typedef void (*StreamCb)(short *xi, short *xq, sdrplay_api_StreamCbParamsT *params, unsigned int numSamples,
                         unsigned int reset, void *cbContext);
typedef void (*EventCb)(int eventId, int tuner, sdrplay_api_EventParamsT *params, void *cbContext);
typedef struct { StreamCb StreamACbFn, StreamBCbFn; EventCb EventCbFn; } sdrplay_api_CallbackFnsT;

/* The offsets SdrPlayLayout.Expected315 holds. */
#define AT(T, f, o) _Static_assert(offsetof(T, f) == o, #T "." #f)
AT(sdrplay_api_RxChannelParamsT, tunerParams.gain.gRdB, 12); AT(sdrplay_api_RxChannelParamsT, tunerParams.gain.LNAstate, 16);
AT(sdrplay_api_RxChannelParamsT, tunerParams.gain.minGr, 20); AT(sdrplay_api_RxChannelParamsT, tunerParams.rfFreq.rfHz, 40);
AT(sdrplay_api_RxChannelParamsT, tunerParams.dcOffsetTuner.dcCal, 56); AT(sdrplay_api_RxChannelParamsT, ctrlParams.dcOffset, 72);
AT(sdrplay_api_RxChannelParamsT, ctrlParams.decimation.enable, 74); AT(sdrplay_api_RxChannelParamsT, ctrlParams.decimation.decimationFactor, 75);
AT(sdrplay_api_RxChannelParamsT, ctrlParams.agc.enable, 80); AT(sdrplay_api_RxChannelParamsT, ctrlParams.agc.setPoint_dBfs, 84);
AT(sdrplay_api_RxChannelParamsT, ctrlParams.agc.attack_ms, 88); AT(sdrplay_api_RxChannelParamsT, ctrlParams.agc.syncUpdate, 96);
AT(sdrplay_api_RxChannelParamsT, ctrlParams.adsbMode, 100); AT(sdrplay_api_RxChannelParamsT, biasTEnable, 104);
AT(sdrplay_api_DevParamsT, fsFreq.fsHz, 8); AT(sdrplay_api_DevParamsT, mode, 36); AT(sdrplay_api_DevParamsT, samplesPerPkt, 40);
AT(sdrplay_api_DevParamsT, rsp1aParams.rfNotchEnable, 44); AT(sdrplay_api_DevParamsT, rsp1aParams.rfDabNotchEnable, 45);
AT(sdrplay_api_DeviceT, hwVer, 64); AT(sdrplay_api_DeviceT, tuner, 68); AT(sdrplay_api_DeviceT, valid, 76);
AT(sdrplay_api_DeviceT, rspDuoSampleFreq, 80); AT(sdrplay_api_DeviceT, dev, 88);
_Static_assert(sizeof(sdrplay_api_DeviceT) == 96, "DeviceT"); _Static_assert(sizeof(sdrplay_api_TunerParamsT) == 72, "TunerParamsT");
_Static_assert(sizeof(sdrplay_api_ControlParamsT) == 32, "ControlParamsT");

/* ---- the device ------------------------------------------------------------------------------------ */

#define PKT 1008
#define REF_DB 30.0     /* total gain reduction at which the recording's full scale is the A/D's full scale */
#define TAPS 32         /* interpolation kernel half-width in recording samples */
#define KRES 512        /* kernel table points per recording sample */

typedef struct {
    pthread_mutex_t mu;
    pthread_t th;
    int selected, running;
    sdrplay_api_DevParamsT dev;
    sdrplay_api_RxChannelParamsT rx;
    sdrplay_api_DeviceParamsT params;
    sdrplay_api_CallbackFnsT cb;
    void *ctx;
    FILE *log;
    /* values in force (taken at Init and Update) */
    double rf, rate, setpoint;
    int gr, lna, agc, agc_gr, grChanged, rfChanged, overload, await_ack, gap;
    double agc_acc;
    /* the recording */
    IqWav wav;
    double kernel[TAPS * KRES + 1];
    /* sampler state */
    double pos, pr, pi;
    unsigned int sampleNum;
} Dev;

static Dev g;
static int g_open;
static pthread_mutex_t g_api = PTHREAD_MUTEX_INITIALIZER;
static const int lna_rsp1[3][4] = { { 0, 24, 19, 43 }, { 0, 7, 19, 26 }, { 0, 5, 19, 24 } };   /* <420, <1000, else MHz */

/* Kaiser-windowed sinc (beta 8, cutoff 0.45 of the recording's rate) on |x| < TAPS. */
static void make_kernel(Dev *d)
{
    const double c = 0.90, beta = 8.0;
    for (int i = 0; i <= TAPS * KRES; i++) {
        double x = (double)i / KRES, a = M_PI * c * x, u = x / TAPS;
        d->kernel[i] = i == TAPS * KRES ? 0 : (i == 0 ? c : c * sin(a) / a) * bessel_i0(beta * sqrt(1 - u * u)) / bessel_i0(beta);
    }
}

static double kern(const Dev *d, double x)
{
    double u = fabs(x) * KRES;
    int i = (int)u;
    return i >= TAPS * KRES ? 0 : d->kernel[i] + (u - i) * (d->kernel[i + 1] - d->kernel[i]);
}

/* The recording at position pos (in its samples). */
static void at(const Dev *d, double pos, double *I, double *Q)
{
    long k0 = (long)floor(pos);
    double si = 0, sq = 0;
    for (long k = k0 - TAPS + 1; k <= k0 + TAPS; k++) {
        double i, q, w = kern(d, pos - k);
        iqwav_frame(&d->wav, k, &i, &q);
        si += w * i; sq += w * q;
    }
    *I = si; *Q = sq;
}

static int lna_gr(const Dev *d)
{
    int band = d->rf < 420e6 ? 0 : d->rf < 1000e6 ? 1 : 2;
    return lna_rsp1[band][d->lna];
}

static void note(Dev *d, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void note(Dev *d, const char *fmt, ...)
{
    if (!d->log) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(d->log, fmt, ap);
    va_end(ap);
    fputc('\n', d->log);
    fflush(d->log);
}

static void event(Dev *d, int id, sdrplay_api_EventParamsT *p)
{
    if (d->cb.EventCbFn) d->cb.EventCbFn(id, 1, p, d->ctx);
}

static void *stream(void *arg)
{
    Dev *d = arg;
    short xi[PKT], xq[PKT];
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&d->mu);
    while (d->running) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        double late = (now.tv_sec - due.tv_sec) + (now.tv_nsec - due.tv_nsec) / 1e9;
        if (late < 0) {
            pthread_mutex_unlock(&d->mu);
            clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
            pthread_mutex_lock(&d->mu);
            continue;
        }
        if (late > 0.5) { due = now; d->gap = 1; }   /* fell behind: samples are lost, the stream restarts */
        double step = d->wav.fs / d->rate, w = -2 * M_PI * (d->rf - d->wav.centre) / d->rate;
        double cr = cos(w), ci = sin(w), sum2 = 0;
        int gr = d->agc ? d->agc_gr : d->gr;
        double gain = pow(10, (REF_DB - gr - lna_gr(d)) / 20.0);
        int clipped = 0;
        for (int n = 0; n < PKT; n++) {
            double I, Q;
            at(d, d->pos, &I, &Q);
            double yi = (I * d->pr - Q * d->pi) * gain, yq = (I * d->pi + Q * d->pr) * gain;
            double t = d->pr * cr - d->pi * ci;
            d->pi = d->pr * ci + d->pi * cr; d->pr = t;
            d->pos += step;
            if (d->pos >= d->wav.frames) d->pos -= d->wav.frames;
            sum2 += yi * yi + yq * yq;
            if (fabs(yi) >= 1 || fabs(yq) >= 1) clipped = 1;
            long vi = lround(yi * 32767), vq = lround(yq * 32767);
            xi[n] = (short)(vi > 32767 ? 32767 : vi < -32768 ? -32768 : vi);
            xq[n] = (short)(vq > 32767 ? 32767 : vq < -32768 ? -32768 : vq);
        }
        double r = hypot(d->pr, d->pi);
        d->pr /= r; d->pi /= r;
        sdrplay_api_StreamCbParamsT sp = { d->sampleNum, d->grChanged, d->rfChanged, 0, PKT };
        unsigned int reset = (unsigned)d->gap;
        d->grChanged = d->rfChanged = d->gap = 0;
        d->sampleNum += PKT;
        /* AGC: gain reduction towards the set point, at the loop bandwidth of the chosen mode */
        sdrplay_api_EventParamsT gp = { 0 }, op = { 0 };
        int gain_event = 0, overload_event = 0;
        if (d->agc) {
            double bw = d->agc == 1 ? 100 : d->agc == 2 ? 50 : 5, level = 10 * log10(sum2 / PKT + 1e-20);
            /* the level error, smoothed; whole-dB steps once it reaches 1 dB */
            d->agc_acc += (level - d->setpoint - d->agc_acc) * (1 - exp(-2 * M_PI * bw * PKT / d->rate));
            int target = d->agc_gr + (int)d->agc_acc, lo = d->rx.tunerParams.gain.minGr;
            target = target < lo ? lo : target > 59 ? 59 : target;
            if (target != d->agc_gr) {
                d->agc_acc -= target - d->agc_gr;
                d->agc_gr = target;
                d->grChanged = gain_event = 1;
                gp.gainParams.gRdB = (unsigned)d->agc_gr; gp.gainParams.lnaGRdB = (unsigned)lna_gr(d);
                gp.gainParams.currGain = REF_DB - d->agc_gr - lna_gr(d);
            }
        }
        if (clipped != d->overload && !d->await_ack) {
            d->overload = clipped;
            d->await_ack = overload_event = 1;
            op.powerOverloadParams.powerOverloadChangeType = clipped ? Overload_Detected : Overload_Corrected;
        }
        StreamCb cb = d->cb.StreamACbFn;
        pthread_mutex_unlock(&d->mu);
        /* callbacks run without the lock: the host may call Update from them */
        cb(xi, xq, &sp, PKT, reset, d->ctx);
        if (gain_event) event(d, Event_GainChange, &gp);
        if (overload_event) event(d, Event_PowerOverloadChange, &op);
        pthread_mutex_lock(&d->mu);
        double t = due.tv_nsec + PKT / d->rate * 1e9;
        due.tv_sec += (time_t)(t / 1e9);
        due.tv_nsec = (long)fmod(t, 1e9);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

/* The device's defaults, as the API fills them at SelectDevice. */
static void defaults(Dev *d)
{
    memset(&d->dev, 0, sizeof d->dev);
    memset(&d->rx, 0, sizeof d->rx);
    d->dev.fsFreq.fsHz = 2e6;
    d->rx.tunerParams.bwType = 200;
    d->rx.tunerParams.loMode = 1;
    d->rx.tunerParams.gain.gRdB = 50;
    d->rx.tunerParams.gain.minGr = 20;
    d->rx.tunerParams.rfFreq.rfHz = 200e6;
    d->rx.tunerParams.dcOffsetTuner.dcCal = 3;
    d->rx.tunerParams.dcOffsetTuner.trackTime = 1;
    d->rx.tunerParams.dcOffsetTuner.refreshRateTime = 2048;
    d->rx.ctrlParams.dcOffset.DCenable = d->rx.ctrlParams.dcOffset.IQenable = 1;
    d->rx.ctrlParams.decimation.decimationFactor = 1;
    d->rx.ctrlParams.agc.enable = 2;
    d->rx.ctrlParams.agc.setPoint_dBfs = -60;
    d->params.devParams = &d->dev;
    d->params.rxChannelA = &d->rx;
    d->params.rxChannelB = NULL;
}

/* ---- API ----------------------------------------------------------------------------------------- */

sdrplay_api_ErrT sdrplay_api_Open(void) { g_open = 1; return sdrplay_api_Success; }

sdrplay_api_ErrT sdrplay_api_Uninit(void *dev);

sdrplay_api_ErrT sdrplay_api_Close(void)
{
    if (g.running) sdrplay_api_Uninit(&g);
    g_open = 0;
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_ApiVersion(float *apiVer)
{
    if (!apiVer) return sdrplay_api_InvalidParam;
    *apiVer = 3.15f;
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_LockDeviceApi(void) { pthread_mutex_lock(&g_api); return sdrplay_api_Success; }
sdrplay_api_ErrT sdrplay_api_UnlockDeviceApi(void) { pthread_mutex_unlock(&g_api); return sdrplay_api_Success; }

sdrplay_api_ErrT sdrplay_api_GetDevices(sdrplay_api_DeviceT *devices, unsigned int *numDevs, unsigned int maxDevs)
{
    if (!g_open) return sdrplay_api_NotInitialised;
    if (!devices || !numDevs) return sdrplay_api_InvalidParam;
    *numDevs = 0;
    const char *iq = getenv("SDRPLAY_STUB_IQ"), *ser = getenv("SDRPLAY_STUB_SERIAL");
    if (g.selected) return sdrplay_api_Success;   /* a selected device is no longer listed */
    iqwav_close(&g.wav);
    if (!iq || !*iq || maxDevs < 1 || !iqwav_open(&g.wav, iq) || g.wav.frames <= 2 * TAPS) { iqwav_close(&g.wav); return sdrplay_api_Success; }
    memset(devices, 0, sizeof *devices);
    snprintf(devices->SerNo, sizeof devices->SerNo, "%s", ser && *ser ? ser : "1600000001");
    devices->hwVer = 1;
    devices->tuner = 1;
    devices->valid = 1;
    devices->dev = &g;
    *numDevs = 1;
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_SelectDevice(sdrplay_api_DeviceT *device)
{
    if (!device || device->dev != &g || !g.wav.data) return sdrplay_api_InvalidParam;
    if (g.selected) return sdrplay_api_Fail;
    pthread_mutex_init(&g.mu, NULL);
    defaults(&g);
    make_kernel(&g);
    const char *logp = getenv("SDRPLAY_STUB_LOG");
    g.log = logp && *logp ? fopen(logp, "a") : NULL;
    g.selected = 1;
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_ReleaseDevice(sdrplay_api_DeviceT *device)
{
    if (!device || device->dev != &g || !g.selected) return sdrplay_api_InvalidParam;
    if (g.running) sdrplay_api_Uninit(&g);
    if (g.log) fclose(g.log);
    g.log = NULL;
    g.selected = 0;
    iqwav_close(&g.wav);
    return sdrplay_api_Success;
}

const char *sdrplay_api_GetErrorString(sdrplay_api_ErrT err)
{
    switch (err) {
    case sdrplay_api_Success: return "sdrplay_api_Success";
    case sdrplay_api_Fail: return "sdrplay_api_Fail";
    case sdrplay_api_InvalidParam: return "sdrplay_api_InvalidParam";
    case sdrplay_api_OutOfRange: return "sdrplay_api_OutOfRange";
    case sdrplay_api_HwError: return "sdrplay_api_HwError";
    case sdrplay_api_AlreadyInitialised: return "sdrplay_api_AlreadyInitialised";
    case sdrplay_api_NotInitialised: return "sdrplay_api_NotInitialised";
    case sdrplay_api_HwVerError: return "sdrplay_api_HwVerError";
    default: return "unknown error";
    }
}

sdrplay_api_ErrT sdrplay_api_GetDeviceParams(void *dev, sdrplay_api_DeviceParamsT **deviceParams)
{
    if (dev != &g || !deviceParams) return sdrplay_api_InvalidParam;
    if (!g.selected) return sdrplay_api_NotInitialised;
    *deviceParams = &g.params;
    return sdrplay_api_Success;
}

static int valid_gain(const Dev *d)
{
    const sdrplay_api_GainT *gn = &d->rx.tunerParams.gain;
    return gn->gRdB >= gn->minGr && gn->gRdB <= 59 && gn->LNAstate <= 3;
}

static int valid_rf(const Dev *d) { return d->rx.tunerParams.rfFreq.rfHz >= 1e3 && d->rx.tunerParams.rfFreq.rfHz <= 2e9; }

/* Takes the AGC block into force (called under the lock). */
static void take_agc(Dev *d)
{
    d->agc = d->rx.ctrlParams.agc.enable >= 1 && d->rx.ctrlParams.agc.enable <= 3 ? d->rx.ctrlParams.agc.enable : 0;
    d->setpoint = d->rx.ctrlParams.agc.setPoint_dBfs;
    d->agc_gr = d->gr;
    d->agc_acc = 0;
}

sdrplay_api_ErrT sdrplay_api_Init(void *dev, sdrplay_api_CallbackFnsT *callbackFns, void *cbContext)
{
    if (dev != &g || !callbackFns || !callbackFns->StreamACbFn) return sdrplay_api_InvalidParam;
    if (!g.selected) return sdrplay_api_NotInitialised;
    if (g.running) return sdrplay_api_AlreadyInitialised;
    const sdrplay_api_DecimationT *dc = &g.rx.ctrlParams.decimation;
    double fs = g.dev.fsFreq.fsHz;
    if (fs < 2e6 || fs > 10.66e6) return sdrplay_api_OutOfRange;
    if (dc->enable && (dc->decimationFactor & (dc->decimationFactor - 1) || dc->decimationFactor > 32)) return sdrplay_api_OutOfRange;
    if (!valid_gain(&g) || !valid_rf(&g)) return sdrplay_api_OutOfRange;
    g.cb = *callbackFns;
    g.ctx = cbContext;
    g.rate = fs / (dc->enable && dc->decimationFactor ? dc->decimationFactor : 1);
    g.rf = g.rx.tunerParams.rfFreq.rfHz;
    g.gr = g.rx.tunerParams.gain.gRdB;
    g.lna = g.rx.tunerParams.gain.LNAstate;
    take_agc(&g);
    g.pos = 0; g.pr = 1; g.pi = 0;
    g.sampleNum = 0;
    g.grChanged = g.rfChanged = g.overload = g.await_ack = g.gap = 0;
    note(&g, "init rf %.0f gr %d lna %d agc %d %d fs %.0f", g.rf, g.gr, g.lna, g.agc, (int)g.setpoint, g.rate);
    g.running = 1;
    if (pthread_create(&g.th, NULL, stream, &g) != 0) { g.running = 0; return sdrplay_api_Fail; }
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_Uninit(void *dev)
{
    if (dev != &g) return sdrplay_api_InvalidParam;
    if (!g.running) return sdrplay_api_NotInitialised;
    pthread_mutex_lock(&g.mu);
    g.running = 0;
    pthread_mutex_unlock(&g.mu);
    if (!pthread_equal(pthread_self(), g.th)) pthread_join(g.th, NULL);
    else pthread_detach(g.th);
    note(&g, "uninit");
    return sdrplay_api_Success;
}

sdrplay_api_ErrT sdrplay_api_Update(void *dev, int tuner, int reasonForUpdate, int reasonForUpdateExt1)
{
    const int known = Update_Tuner_Gr | Update_Tuner_Frf | Update_Ctrl_Agc | Update_Ctrl_OverloadMsgAck;
    const int rsp1a = Update_Rsp1a_BiasTControl | Update_Rsp1a_RfNotchControl | Update_Rsp1a_RfDabNotchControl;
    if (dev != &g || tuner != 1 || reasonForUpdateExt1 != 0) return sdrplay_api_InvalidParam;
    if (!g.running) return sdrplay_api_NotInitialised;
    if (reasonForUpdate & rsp1a) { note(&g, "refused 0x%x", reasonForUpdate); return sdrplay_api_HwVerError; }
    if (reasonForUpdate & ~known || !reasonForUpdate) return sdrplay_api_InvalidParam;
    if ((reasonForUpdate & Update_Tuner_Gr && !valid_gain(&g)) || (reasonForUpdate & Update_Tuner_Frf && !valid_rf(&g)))
        return sdrplay_api_OutOfRange;
    pthread_mutex_lock(&g.mu);
    if (reasonForUpdate & Update_Tuner_Gr) {
        g.gr = g.agc_gr = g.rx.tunerParams.gain.gRdB;
        g.lna = g.rx.tunerParams.gain.LNAstate;
        g.grChanged = 1;
        note(&g, "update gr %d lna %d", g.gr, g.lna);
    }
    if (reasonForUpdate & Update_Tuner_Frf) {
        g.rf = g.rx.tunerParams.rfFreq.rfHz;
        g.rfChanged = 1;
        note(&g, "update rf %.0f", g.rf);
    }
    if (reasonForUpdate & Update_Ctrl_Agc) {
        take_agc(&g);
        note(&g, "update agc %d %d", g.agc, (int)g.setpoint);
    }
    if (reasonForUpdate & Update_Ctrl_OverloadMsgAck) {
        g.await_ack = 0;
        note(&g, "update overload ack");
    }
    pthread_mutex_unlock(&g.mu);
    return sdrplay_api_Success;
}
