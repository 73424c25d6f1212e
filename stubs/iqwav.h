/* The I/Q recording the SDR stand-ins play: a stereo WAV (left I, right Q; 16-bit PCM or 32-bit float;
 * RIFF or RF64), mapped into memory, its centre from the LIST/INFO comment "Mitte=<Hz>" (or "Middle=")
 * or else from a "ZB_<kHz>kHz" file name. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/stat.h>

typedef struct {
    unsigned char *map;
    size_t maplen;
    const unsigned char *data;
    long frames;
    int fs, bits, isfloat;
    double centre;
} IqWav;

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint64_t le64(const unsigned char *p) { return le32(p) | (uint64_t)le32(p + 4) << 32; }

/* Unmaps the recording; a closed one has no frames. */
static void iqwav_close(IqWav *w)
{
    if (w->map) munmap(w->map, w->maplen);
    w->map = NULL; w->data = NULL; w->frames = 0;
}

/* 1 when path is such a recording with frames. */
static int iqwav_open(IqWav *w, const char *path)
{
    int fd = open(path, O_RDONLY);
    struct stat st;
    if (fd < 0) return 0;
    if (fstat(fd, &st) != 0 || st.st_size < 44) { close(fd); return 0; }
    w->maplen = (size_t)st.st_size;
    w->map = mmap(NULL, w->maplen, PROT_READ, MAP_PRIVATE, fd, 0);
    close(fd);
    if (w->map == MAP_FAILED) { w->map = NULL; return 0; }
    const unsigned char *m = w->map;
    if ((memcmp(m, "RIFF", 4) && memcmp(m, "RF64", 4)) || memcmp(m + 8, "WAVE", 4)) return 0;
    uint64_t ds64data = 0, datalen = 0;
    int channels = 0, tag = 0;
    w->centre = -1;
    for (size_t o = 12; o + 8 <= w->maplen;) {
        uint64_t size = le32(m + o + 4);
        const unsigned char *b = m + o + 8;
        size_t avail = w->maplen - o - 8;
        if (!memcmp(m + o, "ds64", 4) && avail >= 16) ds64data = le64(b + 8);
        else if (!memcmp(m + o, "fmt ", 4) && avail >= 16) {
            tag = b[0] | b[1] << 8;
            channels = b[2] | b[3] << 8;
            w->fs = (int)le32(b + 4);
            w->bits = b[14] | b[15] << 8;
            if (tag == 0xFFFE && avail >= 26) tag = b[24] | b[25] << 8;   /* WAVE_FORMAT_EXTENSIBLE sub-format */
        } else if (!memcmp(m + o, "LIST", 4)) {
            size_t n = size < avail ? (size_t)size : avail;
            for (size_t i = 0; i + 6 < n; i++) {
                const char *s = (const char *)b + i;
                if (!strncmp(s, "Mitte=", 6) || (i + 7 < n && !strncmp(s, "Middle=", 7))) {
                    w->centre = strtod(strchr(s, '=') + 1, NULL);
                    break;
                }
            }
        } else if (!memcmp(m + o, "data", 4)) {
            w->data = b;
            datalen = size == 0xFFFFFFFFu && ds64data ? ds64data : size;
            if (datalen > avail) datalen = avail;   /* a recording still being written */
            break;
        }
        o += 8 + size + (size & 1);
    }
    w->isfloat = tag == 3;
    if (!w->data || channels != 2 || w->fs <= 0 || !((tag == 1 && w->bits == 16) || (tag == 3 && w->bits == 32)))
        return 0;
    w->frames = (long)(datalen / (uint64_t)(2 * w->bits / 8));
    if (w->centre < 0) {
        /* "ZB_14074.0kHz_96000Hz_..." */
        const char *base = strrchr(path, '/');
        const char *z = strstr(base ? base : path, "ZB_");
        w->centre = 0;
        if (z) {
            char num[32];
            size_t n = 0;
            for (z += 3; n < sizeof num - 1 && (z[n] == '.' || z[n] == ',' || (z[n] >= '0' && z[n] <= '9')); n++)
                num[n] = z[n] == ',' ? '.' : z[n];
            num[n] = 0;
            if (n && !strncasecmp(z + n, "kHz", 3)) w->centre = strtod(num, NULL) * 1e3;
        }
    }
    return w->frames > 0;
}

/* Frame i of the looped recording (any i, also negative). */
static void iqwav_frame(const IqWav *w, long i, double *I, double *Q)
{
    i %= w->frames;
    if (i < 0) i += w->frames;
    if (w->isfloat) {
        float v[2];
        memcpy(v, w->data + (size_t)i * 8, 8);
        *I = v[0]; *Q = v[1];
    } else {
        const unsigned char *p = w->data + (size_t)i * 4;
        *I = (int16_t)(p[0] | p[1] << 8) / 32768.0;
        *Q = (int16_t)(p[2] | p[3] << 8) / 32768.0;
    }
}
