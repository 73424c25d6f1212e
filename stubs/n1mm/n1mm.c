/* Stand-in for N1MM Logger+ (a Windows-only logger) on this machine. Built as
 * stubs/n1mm/build/N1MMLogger.net, so that the process name the program looks for in N1MM+ mode
 * (Process.GetProcessesByName("N1MMLogger.net"); under Mono that is the file name the process runs
 * from, /proc/<pid>/exe, so neither a symlink nor a script with that name would match) is this one.
 * Listens on the UDP ports the program sends to and prints what arrives:
 *   spots port (default 12060): every datagram (the <spot> XML) in full;
 *   spectrum port (default 13064): one line per <Spectrum> frame (name, kHz range, scaling, value
 *   count, strongest column).
 * Both sockets use SO_REUSEADDR, as the program's own RadioInfo listener shares 12060: unicast then
 * reaches only the socket bound last, broadcast (e.g. 127.255.255.255) reaches both.
 * Runs until told to end: SIGTERM or SIGINT (kill <pid>, Ctrl-C).
 * Usage: N1MMLogger.net [spots port] [spectrum port] */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t quit;
static void on_signal(int s) { (void)s; quit = 1; }

static int bind_udp(int port)
{
    int fd = socket(AF_INET, SOCK_DGRAM, 0), one = 1;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(fd, (struct sockaddr *)&a, sizeof a) != 0) {
        fprintf(stderr, "N1MM+ stand-in: UDP %d not available\n", port);
        close(fd);
        return -1;
    }
    printf("N1MM+ stand-in: listening on UDP %d\n", port);
    return fd;
}

/* Text between <name> and </name>, or "" */
static const char *tag(const char *x, const char *name, char *out, size_t n)
{
    char open[64], close_[64];
    snprintf(open, sizeof open, "<%s>", name);
    snprintf(close_, sizeof close_, "</%s>", name);
    const char *a = strstr(x, open), *b;
    out[0] = 0;
    if (a && (b = strstr(a += strlen(open), close_)) && (size_t)(b - a) < n) {
        memcpy(out, a, b - a);
        out[b - a] = 0;
    }
    return out;
}

static void spectrum_line(const char *x)
{
    char name[128], lo[32], hi[32], sc[32], cnt[32];
    const char *d = strstr(x, "<SpectrumData>");
    int values = 0, maxv = -1, maxi = -1;
    if (d) {
        d += strlen("<SpectrumData>");
        while (*d && *d != '<') {
            int v = (int)strtol(d, (char **)&d, 10);
            if (v > maxv) { maxv = v; maxi = values; }
            values++;
            if (*d == ',') d++; else break;
        }
    }
    printf("spectrum %s: %s..%s kHz, scaling %s, DataCount %s, %d values, max %d at column %d\n",
           tag(x, "Name", name, sizeof name), tag(x, "LowScopeFrequency", lo, sizeof lo),
           tag(x, "HighScopeFrequency", hi, sizeof hi), tag(x, "ScalingFactor", sc, sizeof sc),
           tag(x, "DataCount", cnt, sizeof cnt), values, maxv, maxi);
}

int main(int argc, char **argv)
{
    int spots = bind_udp(argc > 1 ? atoi(argv[1]) : 12060);
    int spec = bind_udp(argc > 2 ? atoi(argv[2]) : 13064);
    long nspots = 0, nspec = 0;
    static char buf[65536];
    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    fflush(stdout);
    while (!quit) {
        fd_set r;
        struct timeval tv = { 1, 0 };
        FD_ZERO(&r);
        if (spots >= 0) FD_SET(spots, &r);
        if (spec >= 0) FD_SET(spec, &r);
        if (select((spots > spec ? spots : spec) + 1, &r, NULL, NULL, &tv) <= 0) continue;
        for (int k = 0; k < 2; k++) {
            int fd = k ? spec : spots;
            struct sockaddr_in from;
            socklen_t fl = sizeof from;
            if (fd < 0 || !FD_ISSET(fd, &r)) continue;
            ssize_t n = recvfrom(fd, buf, sizeof buf - 1, 0, (struct sockaddr *)&from, &fl);
            if (n < 0) continue;
            buf[n] = 0;
            char when[16];
            time_t now = time(NULL);
            strftime(when, sizeof when, "%H:%M:%S", gmtime(&now));
            printf("%s from %s:%d, %zd bytes: ", when, inet_ntoa(from.sin_addr), ntohs(from.sin_port), n);
            if (k) { nspec++; spectrum_line(buf); }
            else { nspots++; printf("\n%s\n", buf); }
            fflush(stdout);
        }
    }
    printf("N1MM+ stand-in ended: %ld datagrams on the spots port, %ld spectrum frames\n", nspots, nspec);
    return 0;
}
