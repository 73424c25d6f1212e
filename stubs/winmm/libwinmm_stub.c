/* Stand-in for the Windows multimedia library winmm.dll: only the functions the program imports itself,
 * over the same sound-card devices as the NAudio.WinMM stand-in (stubs/NAudioWinMM/SoundDevices.cs), taken
 * from the environment:
 *   WINMM_STUB_IN         capture devices "name=file.wav;name2=file2.wav"; a device takes the rate of its file
 *   WINMM_STUB_OUT        folder of the output devices (none without it)
 *   WINMM_STUB_OUT_NAMES  output device names "name;name2" (default "Speakers")
 * Mono's dllmap (DaldeLia.Core/DaldeLia.Core.dll.config, DaldeLia.App/App.config) resolves "winmm.dll"
 * to this libwinmm_stub.so.
 *
 *   waveInOpen         with WAVE_FORMAT_QUERY only: whether the capture device takes a 16-bit PCM format at
 *                      that rate (the rate of its WAV file); opening for capture goes through NAudio
 *   waveOutGetDevCaps  the output device's name in WAVEOUTCAPS (UTF-16 or 8-bit, as the caller's size says)
 *   timeBeginPeriod, timeEndPeriod  nothing to do: Linux timers already have 1 ms resolution
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVE_FORMAT_QUERY 1
#define WAVE_MAPPER ((intptr_t)-1)

#pragma pack(push, 2)
typedef struct { int16_t wFormatTag, nChannels; int32_t nSamplesPerSec, nAvgBytesPerSec; int16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)

/* The index-th entry (0-based) of a ';'-separated list, trimmed, into out; 0 when there is none. */
static int entry(const char *list, int index, char *out, size_t size)
{
    for (const char *p = list; p && *p; ) {
        const char *end = strchr(p, ';');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        while (len && (*p == ' ' || *p == '\t')) { p++; len--; }
        while (len && (p[len - 1] == ' ' || p[len - 1] == '\t')) len--;
        if (len && index-- == 0) {
            if (len >= size) len = size - 1;
            memcpy(out, p, len); out[len] = 0;
            return 1;
        }
        p = end ? end + 1 : NULL;
    }
    return 0;
}

/* Sample rate of the WAV file of capture device `device`; 0 when the device or a readable file is missing. */
static int32_t input_rate(intptr_t device)
{
    char e[4096];
    if (device == WAVE_MAPPER) device = 0;
    if (device < 0 || !entry(getenv("WINMM_STUB_IN"), (int)device, e, sizeof e)) return -1;
    char *eq = strchr(e, '=');
    if (!eq) return -1;
    char *path = eq + 1;
    while (*path == ' ') path++;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    unsigned char h[12], ck[8];
    int32_t rate = 0;
    if (fread(h, 1, 12, f) == 12 && !memcmp(h + 8, "WAVE", 4)) {
        while (fread(ck, 1, 8, f) == 8) {
            uint32_t len = ck[4] | ck[5] << 8 | ck[6] << 16 | (uint32_t)ck[7] << 24;
            if (!memcmp(ck, "fmt ", 4)) {
                unsigned char fmt[8];
                if (fread(fmt, 1, 8, f) == 8) rate = fmt[4] | fmt[5] << 8 | fmt[6] << 16 | fmt[7] << 24;
                break;
            }
            if (fseek(f, len + (len & 1), SEEK_CUR)) break;
        }
    }
    fclose(f);
    return rate;
}

int waveInOpen(void *phwi, intptr_t uDeviceID, const WAVEFORMATEX *pwfx, intptr_t dwCallback, intptr_t dwInstance, int fdwOpen)
{
    (void)phwi; (void)dwCallback; (void)dwInstance;
    if (!(fdwOpen & WAVE_FORMAT_QUERY)) return MMSYSERR_NOTSUPPORTED;
    if (!pwfx) return MMSYSERR_INVALPARAM;
    int32_t rate = input_rate(uDeviceID);
    if (rate < 0) return MMSYSERR_BADDEVICEID;
    int ok = pwfx->wFormatTag == 1 && pwfx->wBitsPerSample == 16 && (pwfx->nChannels == 1 || pwfx->nChannels == 2)
        && pwfx->nSamplesPerSec == rate;
    return ok ? MMSYSERR_NOERROR : WAVERR_BADFORMAT;
}

int waveOutGetDevCaps(intptr_t uDeviceID, void *pwoc, int cbwoc)
{
    const char *dir = getenv("WINMM_STUB_OUT"), *names = getenv("WINMM_STUB_OUT_NAMES");
    char name[32];
    if (uDeviceID == WAVE_MAPPER) uDeviceID = 0;
    if (!dir || !*dir || uDeviceID < 0) return MMSYSERR_BADDEVICEID;
    if (!names || !*names) names = "Speakers";
    if (!entry(names, (int)uDeviceID, name, sizeof name)) return MMSYSERR_BADDEVICEID;
    /* WAVEOUTCAPS: wMid, wPid, vDriverVersion, szPname[32], dwFormats, wChannels, wReserved1, dwSupport;
     * 52 bytes with 8-bit names, 84 with UTF-16 ones. */
    int wide = cbwoc >= 84;
    if (!pwoc || cbwoc < 52) return MMSYSERR_INVALPARAM;
    unsigned char *c = pwoc;
    memset(c, 0, wide ? 84 : 52);
    for (int i = 0; name[i]; i++) {
        if (wide) { c[8 + 2 * i] = (unsigned char)name[i]; c[9 + 2 * i] = 0; }
        else c[8 + i] = (unsigned char)name[i];
    }
    int tail = wide ? 72 : 40;
    c[tail + 4] = 2;   /* wChannels: stereo */
    return MMSYSERR_NOERROR;
}

unsigned int timeBeginPeriod(unsigned int ms) { (void)ms; return 0; }
unsigned int timeEndPeriod(unsigned int ms) { (void)ms; return 0; }
