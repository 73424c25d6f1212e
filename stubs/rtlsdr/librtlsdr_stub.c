/* Stand-in for librtlsdr (rtlsdr.dll) and one RTL-SDR stick (RTL2832U + R820T tuner), for machines
 * without a stick. Mono's dllmap (DaldeLia.Core/DaldeLia.Core.dll.config) points rtlsdr.dll here.
 * It holds the librtlsdr functions NativeRtlDevice calls (and the USB strings) with their C signatures.
 *
 * The "antenna" is an I/Q WAV (stereo, L=I R=Q; 8/16/24/32-bit PCM or 32-bit float, RIFF or RF64):
 *   RTLSDR_STUB_IQ=<file.wav>   the recording; unset, unreadable, or RTLSDR_STUB_NONE=1: no stick.
 *   RTLSDR_STUB_LOOP=1          play the file in a loop; otherwise its end ends the stream as a pulled
 *                               stick would (rtlsdr_read_async returns -4) and a reopen starts it again.
 *   RTLSDR_STUB_LO=<Hz>         an up-converter in front of the stick (RF reaches the tuner at LO+RF;
 *   RTLSDR_STUB_LO_MINUS_RF=1   at LO-RF, spectrum inverted, with this set). Default: no converter.
 * The RF centre of the recording comes from the file as the Core writes it: the LIST/INFO ICMT comment
 * "Mitte=<Hz> Hz" (IqWavWriter), else the name "ZB_<kHz>kHz_<rate>Hz_..." (IqWavFile.MakeFileName).
 *
 * Streaming: the recording is resampled (Kaiser-windowed sinc) to the set sample rate (rounded as the
 * RTL2832's resampler rounds it), shifted by (recorded centre - tuned frequency), so a signal at RF f shows
 * at f - tuned, scaled by the tuner gain (automatic, or manual 29.7 dB, passes the file's level; each dB
 * more or less scales it), dithered and quantised to unsigned 8-bit I/Q (127.5 = zero), and handed to the
 * callback in buffers at the real-time pace of the set rate. A recording whose centre lies outside the tuned
 * band gives only the quantisation noise. The crystal is exact, so a ppm correction moves the tuning by
 * -ppm. Retuning while streaming takes effect at the next buffer.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include "../kaiser.h"

#define XTAL 28800000.0
#define NPHASE 2048      /* fractional positions of the kernel table */
#define CAP 65536        /* input frames staged at a time */

static const int r820t_gains[] = { 0, 9, 14, 27, 37, 77, 87, 125, 144, 157, 166, 197, 207, 229, 254, 280, 297,
                                   328, 338, 364, 372, 386, 402, 421, 434, 439, 445, 480, 496 };

typedef struct rtlsdr_dev {
    FILE *f;
    int wav_rate, bits, is_float, frame_bytes;
    long long data_off, data_bytes, read_bytes;
    double center;                       /* RF at the recording's DC */
    uint32_t rate_req, freq;             /* as set */
    double rate;                         /* what the stick streams at */
    int ppm, gain, manual, agc;
    volatile int cancel, streaming;
    /* resampler */
    float *table, *bi, *bq;
    int half, ntaps, n, end;             /* end: staged frames that came from the file (-1 = not at EOF) */
    double t, step, kernel_for;
    double phase;                        /* NCO phase of the frequency shift, cycles */
    uint32_t rng;
} rtlsdr_dev_t;

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);

static int in_use;

static const char *wav_path(void)
{
    const char *p = getenv("RTLSDR_STUB_IQ"), *none = getenv("RTLSDR_STUB_NONE");
    if (none && strcmp(none, "1") == 0) return NULL;
    return p && *p && access(p, R_OK) == 0 ? p : NULL;
}

uint32_t rtlsdr_get_device_count(void) { return wav_path() ? 1 : 0; }

const char *rtlsdr_get_device_name(uint32_t index) { return index == 0 && wav_path() ? "Generic RTL2832U OEM" : ""; }

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufact, char *product, char *serial)
{
    if (index != 0 || !wav_path()) return -1;
    if (manufact) strcpy(manufact, "Realtek");
    if (product) strcpy(product, "RTL2838UHIDIR");
    if (serial) strcpy(serial, "00000001");
    return 0;
}

/* "Mitte=14074000 Hz" / "Middle=..." in the comment (IqWavFile.CommentRx). */
static int center_from_comment(const char *c, double *hz)
{
    const char *keys[] = { "Mitte=", "Middle=" };
    for (int k = 0; k < 2; k++)
        for (const char *p = strstr(c, keys[k]); p; p = strstr(p + 1, keys[k])) {
            const char *s = p + strlen(keys[k]);
            char *e;
            if (*s < '0' || *s > '9') continue;
            double v = strtod(s, &e);
            while (*e == ' ' || *e == '\t') e++;
            if (e[0] == 'H' && e[1] == 'z') { *hz = v; return 1; }
        }
    return 0;
}

/* "ZB_<kHz>kHz_<rate>Hz" in the file name, comma or point as decimal separator (IqWavFile.NameRx). */
static int center_from_name(const char *path, double *hz)
{
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    for (const char *p = name; *p; p++) {
        if (strncasecmp(p, "ZB_", 3) != 0) continue;
        const char *s = p + 3, *q = s;
        char num[64];
        int len = 0;
        while (*q >= '0' && *q <= '9') q++;
        if (q == s) continue;
        if ((*q == '.' || *q == ',') && q[1] >= '0' && q[1] <= '9') { q++; while (*q >= '0' && *q <= '9') q++; }
        if (strncasecmp(q, "kHz_", 4) != 0) continue;
        const char *r = q + 4, *r0 = r;
        while (*r >= '0' && *r <= '9') r++;
        if (r == r0 || strncasecmp(r, "Hz", 2) != 0) continue;
        len = (int)(q - s) < 63 ? (int)(q - s) : 63;
        memcpy(num, s, len); num[len] = 0;
        for (char *c = num; *c; c++) if (*c == ',') *c = '.';
        *hz = strtod(num, NULL) * 1e3;
        return 1;
    }
    return 0;
}

static uint32_t rd32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }

/* Finds fmt, LIST/INFO ICMT, ds64 and data (as IqWavFile.ReadInfo does). */
static int open_wav(rtlsdr_dev_t *d, const char *path)
{
    unsigned char h[12], c[8];
    char comment[1024] = "";
    long long rf64_data = -1;
    int channels = 0, have_center;
    d->f = fopen(path, "rb");
    if (!d->f) return -1;
    fseek(d->f, 0, SEEK_END);
    long long flen = ftello(d->f);
    fseek(d->f, 0, SEEK_SET);
    if (fread(h, 1, 12, d->f) != 12 || (memcmp(h, "RIFF", 4) && memcmp(h, "RF64", 4)) || memcmp(h + 8, "WAVE", 4))
        return -1;
    d->data_off = -1;
    while (fread(c, 1, 8, d->f) == 8) {
        uint32_t size = rd32(c + 4);
        long long body = ftello(d->f);
        unsigned char b[40];
        if (!memcmp(c, "ds64", 4) && size >= 28 && fread(b, 1, 16, d->f) == 16)
            rf64_data = (long long)(rd32(b + 8) | (uint64_t)rd32(b + 12) << 32);
        else if (!memcmp(c, "fmt ", 4) && size >= 16 && fread(b, 1, size >= 40 ? 40 : 16, d->f) >= 16) {
            int format = b[0] | b[1] << 8;
            channels = b[2] | b[3] << 8;
            d->wav_rate = (int)rd32(b + 4);
            d->bits = b[14] | b[15] << 8;
            if (format == 0xFFFE && size >= 40) format = b[24] | b[25] << 8;
            if (format != 1 && format != 3) return -1;
            d->is_float = format == 3;
        } else if (!memcmp(c, "LIST", 4) && size >= 4 && fread(b, 1, 4, d->f) == 4 && !memcmp(b, "INFO", 4)) {
            long long end = body + size;
            while (ftello(d->f) + 8 <= end && fread(b, 1, 8, d->f) == 8) {
                uint32_t cs = rd32(b + 4);
                if (!memcmp(b, "ICMT", 4) && cs < sizeof comment) {
                    if (fread(comment, 1, cs, d->f) != cs) break;
                    comment[cs] = 0;
                    fseek(d->f, cs & 1, SEEK_CUR);
                } else fseek(d->f, cs + (cs & 1), SEEK_CUR);
            }
        } else if (!memcmp(c, "data", 4)) {
            long long declared = size == 0xFFFFFFFFu && rf64_data >= 0 ? rf64_data : (long long)size;
            d->data_off = body;
            d->data_bytes = declared == 0 || body + declared > flen ? flen - body : declared;
            break;
        }
        fseek(d->f, body + size + (size & 1), SEEK_SET);
    }
    if (d->data_off < 0 || d->data_bytes < 8 || channels != 2 || d->wav_rate <= 0 || (d->bits != 8 && d->bits != 16 && d->bits != 24 && d->bits != 32))
        return -1;
    d->frame_bytes = 2 * d->bits / 8;
    have_center = center_from_comment(comment, &d->center) || center_from_name(path, &d->center);
    if (!have_center) { fprintf(stderr, "librtlsdr stand-in: %s names no centre frequency\n", path); return -1; }
    fseek(d->f, d->data_off, SEEK_SET);
    return 0;
}

int rtlsdr_close(rtlsdr_dev_t *d)
{
    if (!d) return -1;
    if (d->f) fclose(d->f);
    free(d->table); free(d->bi); free(d->bq); free(d);
    in_use = 0;
    return 0;
}

int rtlsdr_open(rtlsdr_dev_t **out, uint32_t index)
{
    const char *path = wav_path();
    *out = NULL;
    if (index != 0 || !path) return -1;
    if (in_use) return -6;               /* LIBUSB_ERROR_BUSY: already claimed */
    rtlsdr_dev_t *d = calloc(1, sizeof *d);
    if (open_wav(d, path) < 0) {
        fprintf(stderr, "librtlsdr stand-in: %s is no stereo I/Q WAV with a centre frequency\n", path);
        rtlsdr_close(d);
        return -1;
    }
    d->bi = calloc(CAP, sizeof(float));
    d->bq = calloc(CAP, sizeof(float));
    d->rng = 0x9E3779B9u;
    d->rate_req = 2048000; d->rate = 2048000;
    d->end = -1;
    in_use = 1;
    *out = d;
    return 0;
}

int rtlsdr_set_sample_rate(rtlsdr_dev_t *d, uint32_t rate)
{
    if (!d || rate <= 225000 || rate > 3200000 || (rate > 300000 && rate <= 900000)) return -22;   /* -EINVAL */
    /* The RTL2832 resampler ratio, 28.8 MHz * 2^22 / rate with the low two bits cleared. */
    uint32_t ratio = (uint32_t)(XTAL * 4194304.0 / rate) & 0x0ffffffc;
    d->rate_req = rate;
    d->rate = XTAL * 4194304.0 / ratio;
    return 0;
}

int rtlsdr_set_center_freq(rtlsdr_dev_t *d, uint32_t freq)
{
    if (!d || freq < 24000000u || freq > 1766000000u) return -1;   /* the R820T's PLL locks 24 ... 1766 MHz */
    __atomic_store_n(&d->freq, freq, __ATOMIC_RELAXED);
    return 0;
}

int rtlsdr_set_freq_correction(rtlsdr_dev_t *d, int ppm)
{
    if (!d) return -1;
    if (d->ppm == ppm) return -2;
    d->ppm = ppm;
    return 0;
}

int rtlsdr_get_tuner_gains(rtlsdr_dev_t *d, int *gains)
{
    int n = (int)(sizeof r820t_gains / sizeof r820t_gains[0]);
    if (!d) return -1;
    if (gains) memcpy(gains, r820t_gains, sizeof r820t_gains);
    return n;
}

int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *d, int manual) { if (!d) return -1; d->manual = manual; return 0; }
int rtlsdr_set_tuner_gain(rtlsdr_dev_t *d, int gain) { if (!d) return -1; d->gain = gain; return 0; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *d, int on) { if (!d) return -1; d->agc = on; return 0; }

int rtlsdr_reset_buffer(rtlsdr_dev_t *d) { return d ? 0 : -1; }

/* Kernel table for the current rate pair: cutoff 0.47 of the lower Nyquist, Kaiser beta 12.26, each
 * fractional position normalised to unity gain. */
static void make_kernel(rtlsdr_dev_t *d)
{
    double r = d->rate / d->wav_rate < 1 ? d->rate / d->wav_rate : 1, fc = 0.47 * r;
    d->half = (int)ceil(HALF / r);
    d->ntaps = 2 * d->half;
    free(d->table);
    d->table = kaiser_table(NPHASE, d->half, fc);
    d->step = d->wav_rate / d->rate;
    d->kernel_for = d->rate;
    d->t = d->half;                      /* zeros before the first frame fill the kernel's left half */
    memset(d->bi, 0, sizeof(float) * CAP); memset(d->bq, 0, sizeof(float) * CAP);
    d->n = d->half;
}

static float sample(rtlsdr_dev_t *d, const unsigned char *b)
{
    switch (d->bits) {
    case 8: return (b[0] - 128) / 128.0f;
    case 16: return (int16_t)(b[0] | b[1] << 8) / 32768.0f;
    case 24: return ((int32_t)((uint32_t)b[0] << 8 | (uint32_t)b[1] << 16 | (uint32_t)b[2] << 24) >> 8) / 8388608.0f;
    default: {
        uint32_t v = rd32(b);
        float f;
        if (d->is_float) { memcpy(&f, &v, 4); return f; }
        return (int32_t)v / 2147483648.0f;
    }
    }
}

/* Stages more recording frames after dropping those the kernel no longer reaches. */
static void refill(rtlsdr_dev_t *d, int loop)
{
    static unsigned char raw[8192 * 8];
    int drop = (int)d->t - d->half + 1;
    if (drop > 0) {
        memmove(d->bi, d->bi + drop, sizeof(float) * (d->n - drop));
        memmove(d->bq, d->bq + drop, sizeof(float) * (d->n - drop));
        d->n -= drop; d->t -= drop;
        if (d->end >= 0) d->end -= drop;
    }
    while (d->n < CAP) {
        int want = CAP - d->n < 8192 ? CAP - d->n : 8192;
        long long left = (d->data_bytes - d->read_bytes) / d->frame_bytes;
        if (d->end >= 0 || left <= 0) {
            if (loop && d->end < 0) { fseek(d->f, d->data_off, SEEK_SET); d->read_bytes = 0; continue; }
            if (d->end < 0) d->end = d->n;
            memset(d->bi + d->n, 0, sizeof(float) * (CAP - d->n));
            memset(d->bq + d->n, 0, sizeof(float) * (CAP - d->n));
            d->n = CAP;
            return;
        }
        if (want > left) want = (int)left;
        int got = (int)fread(raw, d->frame_bytes, want, d->f);
        if (got <= 0) { d->read_bytes = d->data_bytes; loop = 0; continue; }   /* a truncated file ends */
        d->read_bytes += (long long)got * d->frame_bytes;
        for (int i = 0; i < got; i++) {
            d->bi[d->n + i] = sample(d, raw + i * d->frame_bytes);
            d->bq[d->n + i] = sample(d, raw + i * d->frame_bytes + d->bits / 8);
        }
        d->n += got;
    }
}

/* Fills buf with pairs u8 I/Q pairs; returns 0 at the end of a recording that does not loop. */
static int produce(rtlsdr_dev_t *d, unsigned char *buf, uint32_t pairs, int loop)
{
    const char *los = getenv("RTLSDR_STUB_LO"), *minus = getenv("RTLSDR_STUB_LO_MINUS_RF");
    double lo = los ? atof(los) : 0;
    int inv = lo > 0 && minus && strcmp(minus, "1") == 0;
    double at_tuner = lo > 0 ? (inv ? lo - d->center : lo + d->center) : d->center;
    double tuned = __atomic_load_n(&d->freq, __ATOMIC_RELAXED) / (1 + d->ppm * 1e-6);
    double shift = at_tuner - tuned, inc = shift / d->rate;
    int in_band = fabs(shift) < d->rate / 2;
    float scale = d->manual ? (float)pow(10, (d->gain - 297) / 200.0) : 1.0f;
    if (d->kernel_for != d->rate) make_kernel(d);
    for (uint32_t k = 0; k < pairs; k++) {
        if ((int)d->t + d->half >= d->n) refill(d, loop);
        if (d->end >= 0 && d->t >= d->end) return 0;
        int i0 = (int)d->t;
        const float *h = d->table + (size_t)(int)((d->t - i0) * NPHASE) * d->ntaps;
        const float *xi = d->bi + i0 - d->half + 1, *xq = d->bq + i0 - d->half + 1;
        float si = 0, sq = 0;
        for (int j = 0; j < d->ntaps; j++) { si += h[j] * xi[j]; sq += h[j] * xq[j]; }
        if (inv) sq = -sq;
        d->t += d->step;
        double c = cos(2 * M_PI * d->phase), s = sin(2 * M_PI * d->phase);
        d->phase += inc;
        d->phase -= floor(d->phase);
        float yi = 0, yq = 0;
        if (in_band) { yi = (float)(si * c - sq * s) * scale; yq = (float)(si * s + sq * c) * scale; }
        for (int ch = 0; ch < 2; ch++) {
            d->rng ^= d->rng << 13; d->rng ^= d->rng >> 17; d->rng ^= d->rng << 5;
            float v = floorf(127.5f * (1 + (ch ? yq : yi)) + (d->rng >> 8) * (1.0f / 16777216.0f));
            buf[2 * k + ch] = (unsigned char)(v < 0 ? 0 : v > 255 ? 255 : v);
        }
    }
    return 1;
}

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

/* Blocks and streams until rtlsdr_cancel_async (returns 0) or the end of the recording (returns -4, as a
 * stick that is pulled). buf_num is the count of USB transfers and has no meaning here. */
int rtlsdr_read_async(rtlsdr_dev_t *d, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    const char *lp = getenv("RTLSDR_STUB_LOOP");
    int loop = lp && strcmp(lp, "1") == 0, r = 0;
    (void)buf_num;
    if (!d || !cb) return -1;
    if (buf_len == 0) buf_len = 16 * 32 * 512;
    unsigned char *buf = malloc(buf_len);
    double t0 = now(), rate = d->rate;
    uint64_t sent = 0;
    d->cancel = 0; d->streaming = 1;
    while (!d->cancel) {
        if (!produce(d, buf, buf_len / 2, loop)) { r = -4; break; }
        sent += buf_len / 2;
        if (rate != d->rate) { rate = d->rate; t0 = now(); sent = buf_len / 2; }
        double due = t0 + sent / rate, w;
        if (now() - due > 1) { t0 = now(); sent = 0; }        /* fell behind: samples lost, as on USB */
        while (!d->cancel && (w = due - now()) > 0) usleep(w > 0.02 ? 20000 : (useconds_t)(w * 1e6));
        if (d->cancel) break;
        cb(buf, buf_len, ctx);
    }
    d->streaming = 0;
    free(buf);
    return r;
}

int rtlsdr_cancel_async(rtlsdr_dev_t *d)
{
    if (!d || !d->streaming) return -2;
    d->cancel = 1;
    return 0;
}
