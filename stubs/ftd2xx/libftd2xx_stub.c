/* Stand-in for FTDI's D2XX library (ftd2xx.dll / libftd2xx) with one RFSPACE SDR-IQ radio behind it.
 * Neither the proprietary library nor the device is available here; Mono's dllmap
 * (DaldeLia.Core/DaldeLia.Core.dll.config) resolves "ftd2xx.dll" to this libftd2xx_stub.so.
 *
 * Only the D2XX functions SdrIqSource imports, with the D2XX signatures: FT_OpenEx, FT_Close, FT_Read,
 * FT_Write, FT_SetTimeouts, FT_Purge, FT_GetQueueStatus, FT_SetLatencyTimer, FT_SetUSBParameters.
 *
 * The radio speaks the SDR-IQ control protocol: every message starts with a 16-bit little-endian header
 * (length incl. header in bits 0-12, type in bits 13-15), then a 16-bit control item code and its
 * parameters. A set item is answered with a copy of itself, a request with the current value, anything
 * unknown or out of range with a NAK (a bare 2-byte header). Items: target name (0x0001, "SDR-IQ"), serial
 * number (0x0002), firmware version (0x0004), status (0x0005), receiver state run/idle (0x0018), frequency
 * (0x0020, NCO word from the ADC clock the host told it), RF gain (0x0038), IF gain (0x0040), A/D clock
 * calibration (0x00B0) and output sample rate (0x00B8).
 *
 * While running it streams data items (header 0x00 0x80, 8192 bytes: 2048 complex 16-bit samples, I then Q)
 * in real time at the selected rate. The signal comes from an I/Q WAV (stereo, left I / right Q, 16-bit or
 * float; centre from its LIST/INFO comment "Mitte=<Hz> Hz" or a "ZB_<kHz>kHz" file name), looped, resampled
 * to the output rate (Kaiser-windowed sinc, which leaves no images), shifted by the difference between the
 * recording's centre and the frequency the NCO actually tunes (before the filter when it decimates, after it
 * at the output rate when it interpolates: each signal shows at its own frequency inside the output band,
 * what falls outside is gone) and scaled by RF and IF gain.
 * Full scale at the A/D (after the RF attenuator) is reported as an unsolicited status 0x20 (overload).
 *
 * Environment:
 *   SDRIQ_STUB_IQ      the I/Q WAV; without it (or if it can't be read) no device is found
 *   SDRIQ_STUB_LOG     file to which each control message received is appended as one text line
 *   SDRIQ_STUB_SERIAL  the device's serial number (default "SQ000001")
 *   SDRIQ_STUB_ADC_HZ  the true A/D clock of this unit (default nominal 66666667 Hz); the output rate is
 *                      that clock / decimation, and the NCO tunes f * true / told.
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include "../kaiser.h"
#include "../iqwav.h"

typedef uint32_t DWORD;
typedef uint32_t ULONG;
typedef unsigned char UCHAR;
typedef DWORD *LPDWORD;
typedef void *PVOID;
typedef void *LPVOID;
typedef void *FT_HANDLE;
typedef ULONG FT_STATUS;

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3, FT_IO_ERROR = 4,
       FT_INVALID_PARAMETER = 6 };
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_PURGE_RX 1

#define NOMINAL_CLOCK 66666667.0
#define PAIRS 2048
#define BLOCK (2 + 4 * PAIRS)
#define RXCAP (1 << 20)
#define NPHASE 2048      /* fractional positions of the kernel table */

static const int rates[] = { 8138, 16276, 37793, 55556, 111111, 158730, 196078 };
static const int rfgains[] = { 0, -10, -20, -30 };
static const int ifgains[] = { 0, 6, 12, 18, 24 };

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t th;
    int alive;
    /* bytes the device sent, waiting for FT_Read */
    unsigned char *rx;
    size_t head, len;
    DWORD read_ms;
    /* host bytes not yet a whole message */
    unsigned char cmd[8192];
    size_t cmdlen;
    FILE *log;
    char serial[64];
    /* radio state */
    long long freq;
    int rf_db, if_db, rate, running;
    double told_clock, true_clock;
    /* the recording */
    IqWav wav;
    /* sampler state: input position, NCO phase at input frame 0, phase of the shift after the filter, kernel
     * table for one output rate and cutoff */
    double pos, phase, out_phase, kernel_for, kernel_fc;
    float *table;
    int half, ntaps;
    struct timespec due;
} Dev;

static Dev *g_dev;

/* ---- the radio ---------------------------------------------------------------------------------- */

static int decimation(const Dev *d) { return (int)lround(NOMINAL_CLOCK / d->rate); }
static double output_rate(const Dev *d) { return d->true_clock / decimation(d); }

/* The frequency the 32-bit NCO really tunes: its word is computed from the clock the host told. */
static double tuned_hz(const Dev *d)
{
    double word = llround((double)d->freq * 4294967296.0 / d->told_clock);
    return word * d->true_clock / 4294967296.0;
}

static void push(Dev *d, const unsigned char *b, size_t n)
{
    if (d->len + n > RXCAP) return;   /* the FIFO overflows: the bytes are lost */
    for (size_t i = 0; i < n; i++) d->rx[(d->head + d->len + i) % RXCAP] = b[i];
    d->len += n;
    pthread_cond_broadcast(&d->cv);
}

static void reply(Dev *d, int type, int item, const unsigned char *par, size_t n)
{
    unsigned char m[80];
    size_t len = 4 + n;
    m[0] = (unsigned char)len; m[1] = (unsigned char)((len >> 8) | type << 5);
    m[2] = (unsigned char)item; m[3] = (unsigned char)(item >> 8);
    memcpy(m + 4, par, n);
    push(d, m, len);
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

static int in(const int *t, int n, int v)
{
    for (int i = 0; i < n; i++) if (t[i] == v) return 1;
    return 0;
}

/* One whole host message (called under the lock). */
static void control(Dev *d, const unsigned char *m, size_t len)
{
    static const unsigned char nak[2] = { 2, 0 };
    int type = m[1] >> 5;
    int item = len >= 4 ? m[2] | m[3] << 8 : -1;
    const unsigned char *p = m + 4;
    size_t n = len >= 4 ? len - 4 : 0;
    if (type == 1) {   /* request control item */
        unsigned char v[64];
        size_t vn = 0;
        switch (item) {
        case 0x0001: note(d, "request name"); memcpy(v, "SDR-IQ", 7); vn = 7; break;
        case 0x0002: note(d, "request serial"); vn = strlen(d->serial) + 1; memcpy(v, d->serial, vn); break;
        case 0x0004:   /* parameter 0 boot code, 1 firmware; version * 100 */
            note(d, "request firmware");
            v[0] = n ? p[0] : 1; v[1] = v[0] ? 104 : 103; v[2] = 0; vn = 3; break;
        case 0x0005: note(d, "request status"); v[0] = d->running ? 0x0C : 0x0B; vn = 1; break;
        case 0x0018: v[0] = 0x81; v[1] = d->running ? 2 : 1; v[2] = v[3] = 0; vn = 4; break;
        case 0x0020: v[0] = 0; for (int i = 0; i < 5; i++) v[1 + i] = (unsigned char)(d->freq >> 8 * i); vn = 6; break;
        case 0x0038: v[0] = 0; v[1] = (unsigned char)(signed char)d->rf_db; vn = 2; break;
        case 0x0040: v[0] = 0; v[1] = (unsigned char)(signed char)d->if_db; vn = 2; break;
        case 0x00B0: { uint32_t c = (uint32_t)d->told_clock; v[0] = 0; memcpy(v + 1, &c, 4); vn = 5; break; }
        case 0x00B8: { uint32_t r = (uint32_t)d->rate; v[0] = 0; memcpy(v + 1, &r, 4); vn = 5; break; }
        default: note(d, "nak request 0x%04X", item); push(d, nak, 2); return;
        }
        reply(d, 0, item, v, vn);
        return;
    }
    int ok = 0;
    if (type == 0) switch (item) {
    case 0x0018:
        if (n >= 2) {
            ok = 1;
            int run = p[1] == 2;
            if (run && !d->running) clock_gettime(CLOCK_MONOTONIC, &d->due);
            d->running = run;
            note(d, "set state %s", run ? "run" : "idle");
        }
        break;
    case 0x0020:
        if (n >= 6) {
            long long f = 0;
            for (int i = 0; i < 5; i++) f |= (long long)p[1 + i] << 8 * i;
            if (f <= d->told_clock / 2) { ok = 1; d->freq = f; note(d, "set frequency %lld", f); }
        }
        break;
    case 0x0038:
        if (n >= 2 && in(rfgains, 4, (signed char)p[1])) { ok = 1; d->rf_db = (signed char)p[1]; note(d, "set rfgain %d", d->rf_db); }
        break;
    case 0x0040:
        if (n >= 2 && in(ifgains, 5, (signed char)p[1])) { ok = 1; d->if_db = (signed char)p[1]; note(d, "set ifgain %d", d->if_db); }
        break;
    case 0x00B0:
        if (n >= 5 && le32(p + 1) > 0) { ok = 1; d->told_clock = le32(p + 1); note(d, "set adcclock %u", le32(p + 1)); }
        break;
    case 0x00B8:
        if (n >= 5 && in(rates, 7, (int)le32(p + 1))) {
            ok = 1; d->rate = (int)le32(p + 1);
            clock_gettime(CLOCK_MONOTONIC, &d->due);
            note(d, "set samplerate %d", d->rate);
        }
        break;
    }
    if (ok) push(d, m, len);   /* the response to a set is a copy of it */
    else { note(d, "nak type %d item 0x%04X", type, item); push(d, nak, 2); }
}

/* Kernel table for an output rate and a cutoff fc (of the recording's rate): Kaiser beta 12.26, each
 * fractional position (NPHASE + 1 rows, interpolated between) normalised to unity gain. */
static void make_kernel(Dev *d, double rate, double fc)
{
    double r = rate / d->wav.fs < 1 ? rate / d->wav.fs : 1;
    d->half = (int)ceil(HALF / r);
    d->ntaps = 2 * d->half;
    free(d->table);
    d->table = kaiser_table(NPHASE, d->half, fc);
    d->kernel_for = rate;
    d->kernel_fc = fc;
}

/* One output sample: the recording mixed at the input rate (dphi per frame, before the filter) and
 * resampled to the output rate. */
static void sample(Dev *d, double step, double dphi, double *I, double *Q)
{
    long i0 = (long)floor(d->pos), k = i0 - d->half + 1;
    double fp = (d->pos - i0) * NPHASE, a = fp - (int)fp;   /* between two kernel rows */
    const float *h = d->table + (size_t)(int)fp * d->ntaps, *h1 = h + d->ntaps;
    double th = d->phase + dphi * k, c = cos(th), s = sin(th), wc = cos(dphi), ws = sin(dphi), si = 0, sq = 0;
    for (int j = 0; j < d->ntaps; j++, k++) {
        double i, q, t;
        iqwav_frame(&d->wav, k, &i, &q);
        double hj = h[j] + a * (h1[j] - h[j]);
        si += hj * (i * c - q * s); sq += hj * (i * s + q * c);
        t = c * wc - s * ws; s = c * ws + s * wc; c = t;
    }
    *I = si; *Q = sq;
    d->pos += step;
    if (d->pos >= d->wav.frames) { d->pos -= d->wav.frames; d->phase = fmod(d->phase + dphi * d->wav.frames, 2 * M_PI); }
}

static void *stream(void *arg)
{
    Dev *d = arg;
    unsigned char blk[BLOCK];
    pthread_mutex_lock(&d->mu);
    while (d->alive) {
        if (!d->running) {
            struct timespec t;
            clock_gettime(CLOCK_REALTIME, &t);
            t.tv_nsec += 50000000;
            if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
            pthread_cond_timedwait(&d->cv, &d->mu, &t);
            continue;
        }
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        double late = (now.tv_sec - d->due.tv_sec) + (now.tv_nsec - d->due.tv_nsec) / 1e9;
        if (late < 0) {
            pthread_mutex_unlock(&d->mu);
            clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &d->due, NULL);
            pthread_mutex_lock(&d->mu);
            continue;
        }
        if (late > 0.5) d->due = now;   /* fell behind: no catch-up burst */
        double rate = output_rate(d), step = d->wav.fs / rate;
        /* The recording's offsets lo..hi that land inside 0.47 of the output rate. Decimating, all of the shift
         * sh comes before the filter (cutoff 0.47 of the output rate). Interpolating, the shift at the recording's
         * rate would fold: lo..hi is mixed to its middle, cut to its width and shifted the rest after the filter. */
        double sh = d->wav.centre - tuned_hz(d), lo = -0.47 * rate - sh, hi = 0.47 * rate - sh;
        if (rate > d->wav.fs) { lo = fmax(lo, -0.47 * d->wav.fs); hi = fmax(lo, fmin(hi, 0.47 * d->wav.fs)); }
        double mid = (lo + hi) / 2, fc = fmax(hi - lo, 1) / 2 / d->wav.fs;
        if (d->kernel_for != rate || d->kernel_fc != fc) make_kernel(d, rate, fc);
        double dphi = -2 * M_PI * mid / d->wav.fs, dout = 2 * M_PI * (mid + sh) / rate;
        double gain = (hi > lo) * pow(10, (d->rf_db + d->if_db) / 20.0), atten = pow(10, d->rf_db / 20.0);
        int over = 0;
        blk[0] = 0x00; blk[1] = 0x80;
        for (int n = 0; n < PAIRS; n++) {
            double I, Q;
            sample(d, step, dphi, &I, &Q);
            double c = cos(d->out_phase), s = sin(d->out_phase), t = I * c - Q * s;
            Q = I * s + Q * c; I = t;
            d->out_phase = fmod(d->out_phase + dout, 2 * M_PI);
            if (fabs(I) * atten >= 1 || fabs(Q) * atten >= 1) over = 1;
            long vi = lround(I * gain * 32767), vq = lround(Q * gain * 32767);
            vi = vi > 32767 ? 32767 : vi < -32768 ? -32768 : vi;
            vq = vq > 32767 ? 32767 : vq < -32768 ? -32768 : vq;
            unsigned char *o = blk + 2 + 4 * n;
            o[0] = (unsigned char)vi; o[1] = (unsigned char)(vi >> 8);
            o[2] = (unsigned char)vq; o[3] = (unsigned char)(vq >> 8);
        }
        push(d, blk, BLOCK);
        if (over) { unsigned char st = 0x20; reply(d, 1, 0x0005, &st, 1); }
        double t = d->due.tv_nsec + PAIRS / rate * 1e9;
        d->due.tv_sec += (time_t)(t / 1e9);
        d->due.tv_nsec = (long)fmod(t, 1e9);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

static void release(Dev *d)
{
    iqwav_close(&d->wav);
    free(d->table);
    if (d->log) fclose(d->log);
    free(d->rx);
    free(d);
}

/* ---- D2XX ---------------------------------------------------------------------------------------- */

FT_STATUS FT_OpenEx(PVOID pArg1, DWORD Flags, FT_HANDLE *pHandle)
{
    const char *iq = getenv("SDRIQ_STUB_IQ"), *ser = getenv("SDRIQ_STUB_SERIAL");
    const char *clk = getenv("SDRIQ_STUB_ADC_HZ"), *logp = getenv("SDRIQ_STUB_LOG");
    if (!pHandle) return FT_INVALID_PARAMETER;
    *pHandle = NULL;
    if (!iq || !*iq || !pArg1) return FT_DEVICE_NOT_FOUND;
    Dev *d = calloc(1, sizeof *d);
    snprintf(d->serial, sizeof d->serial, "%s", ser && *ser ? ser : "SQ000001");
    int match = (Flags == FT_OPEN_BY_DESCRIPTION && !strcmp(pArg1, "SDR-IQ"))
             || (Flags == FT_OPEN_BY_SERIAL_NUMBER && !strcmp(pArg1, d->serial));
    if (!match || !iqwav_open(&d->wav, iq)) { release(d); return FT_DEVICE_NOT_FOUND; }
    if (__atomic_load_n(&g_dev, __ATOMIC_SEQ_CST)) { release(d); return FT_DEVICE_NOT_OPENED; }   /* in use */
    d->rx = malloc(RXCAP);
    d->true_clock = clk && *clk ? strtod(clk, NULL) : NOMINAL_CLOCK;
    d->told_clock = NOMINAL_CLOCK;
    d->rate = 196078;
    d->read_ms = 0;
    if (logp && *logp) d->log = fopen(logp, "a");
    pthread_mutex_init(&d->mu, NULL);
    pthread_cond_init(&d->cv, NULL);
    d->alive = 1;
    pthread_create(&d->th, NULL, stream, d);
    g_dev = d;
    *pHandle = d;
    return FT_OK;
}

FT_STATUS FT_Close(FT_HANDLE ftHandle)
{
    Dev *d = ftHandle;
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    d->alive = 0;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->th, NULL);
    g_dev = NULL;
    release(d);
    return FT_OK;
}

FT_STATUS FT_Read(FT_HANDLE ftHandle, LPVOID lpBuffer, DWORD dwBytesToRead, LPDWORD lpBytesReturned)
{
    Dev *d = ftHandle;
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    end.tv_sec += d->read_ms / 1000;
    end.tv_nsec += (long)(d->read_ms % 1000) * 1000000;
    if (end.tv_nsec >= 1000000000) { end.tv_sec++; end.tv_nsec -= 1000000000; }
    pthread_mutex_lock(&d->mu);
    /* waits for all requested bytes or the read timeout (0 = none), then returns what is there */
    while (d->len < dwBytesToRead)
        if (d->read_ms ? pthread_cond_timedwait(&d->cv, &d->mu, &end) != 0 : pthread_cond_wait(&d->cv, &d->mu) != 0)
            break;
    size_t n = d->len < dwBytesToRead ? d->len : dwBytesToRead;
    for (size_t i = 0; i < n; i++) ((unsigned char *)lpBuffer)[i] = d->rx[(d->head + i) % RXCAP];
    d->head = (d->head + n) % RXCAP;
    d->len -= n;
    pthread_mutex_unlock(&d->mu);
    *lpBytesReturned = (DWORD)n;
    return FT_OK;
}

FT_STATUS FT_Write(FT_HANDLE ftHandle, LPVOID lpBuffer, DWORD dwBytesToWrite, LPDWORD lpBytesWritten)
{
    Dev *d = ftHandle;
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    const unsigned char *b = lpBuffer;
    pthread_mutex_lock(&d->mu);
    for (DWORD i = 0; i < dwBytesToWrite; i++) {
        d->cmd[d->cmdlen++] = b[i];
        if (d->cmdlen < 2) continue;
        size_t len = (d->cmd[0] | d->cmd[1] << 8) & 0x1FFF;
        if (len < 2) { d->cmd[0] = d->cmd[1]; d->cmdlen = 1; continue; }   /* resynchronise */
        if (d->cmdlen == len) { control(d, d->cmd, len); d->cmdlen = 0; }
    }
    pthread_mutex_unlock(&d->mu);
    *lpBytesWritten = dwBytesToWrite;
    return FT_OK;
}

FT_STATUS FT_SetTimeouts(FT_HANDLE ftHandle, ULONG ReadTimeout, ULONG WriteTimeout)
{
    Dev *d = ftHandle;
    (void)WriteTimeout;   /* writes never block here */
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    d->read_ms = ReadTimeout;
    pthread_mutex_unlock(&d->mu);
    return FT_OK;
}

FT_STATUS FT_Purge(FT_HANDLE ftHandle, ULONG Mask)
{
    Dev *d = ftHandle;
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    if (Mask & FT_PURGE_RX) d->head = d->len = 0;
    pthread_mutex_unlock(&d->mu);
    return FT_OK;
}

FT_STATUS FT_GetQueueStatus(FT_HANDLE ftHandle, DWORD *dwRxBytes)
{
    Dev *d = ftHandle;
    if (!d || d != g_dev) return FT_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    *dwRxBytes = (DWORD)d->len;
    pthread_mutex_unlock(&d->mu);
    return FT_OK;
}

/* USB latency and transfer sizes shape only the timing of a real bus. */
FT_STATUS FT_SetLatencyTimer(FT_HANDLE ftHandle, UCHAR ucLatency)
{
    (void)ucLatency;
    return ftHandle && ftHandle == g_dev ? FT_OK : FT_INVALID_HANDLE;
}

FT_STATUS FT_SetUSBParameters(FT_HANDLE ftHandle, ULONG ulInTransferSize, ULONG ulOutTransferSize)
{
    (void)ulInTransferSize; (void)ulOutTransferSize;
    return ftHandle && ftHandle == g_dev ? FT_OK : FT_INVALID_HANDLE;
}
