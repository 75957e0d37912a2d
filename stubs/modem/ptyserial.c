/* Part of the GSM modem stand-in: an LD_PRELOAD library that gives a pseudo-terminal a serial
 * port's modem-control lines. Mono's SerialPort sets DTR and RTS when it opens a port, and a pty
 * answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY; here such a request on a terminal keeps
 * the lines in a table instead, with CTS, DSR and CD always on. Every other request goes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result, *bits;
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY || fd < 0 || fd >= 1024 || !isatty(fd)) return result;
    bits = (int *)arg;
    switch (request) {
    case TIOCMGET: *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    }
    errno = ENOTTY;
    return result;
}
