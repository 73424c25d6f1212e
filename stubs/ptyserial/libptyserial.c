/* Stand-in for the modem-control lines (DTR, RTS, ...) of a serial port on a pseudo-terminal.
 * A pty has no such lines: the kernel answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY,
 * and Mono's SerialPort.Open sets DTR and RTS, so it cannot open a pty. Preloaded
 * (LD_PRELOAD=stubs/lib/libptyserial.so), this keeps the line state per process for any
 * descriptor the kernel refuses them on, so a pty stands for a serial cable
 * (e.g. stubs/paragon-serial.py). Every other ioctl goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == 0 || errno != ENOTTY) return r;
    switch (req) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    }
    return r;
}
