/* Part of the GSM modem stand-in: an LD_PRELOAD library that lets Mono's SerialPort drive a
 * pseudo-terminal as Windows drives a serial port.
 * - Mono's SerialPort sets DTR and RTS when it opens a port, and a pty answers TIOCMGET/TIOCMSET/
 *   TIOCMBIS/TIOCMBIC with ENOTTY: on a terminal such a request keeps the lines in a table here,
 *   with CTS, DSR and CD always on.
 * - Mono's ReadExisting, with no byte waiting (FIONREAD gives 0), still polls for the whole read
 *   timeout and throws, where Windows gives "" at once: the poll that follows such an empty FIONREAD
 *   on a terminal answers at once, and the read of zero bytes then gives "".
 * Every other call goes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];
static char emptied[1024];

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
    if (fd < 0 || fd >= 1024) return result;
    if (request == FIONREAD && result == 0) emptied[fd] = *(int *)arg == 0 && isatty(fd);
    if (result == 0 || errno != ENOTTY || !isatty(fd)) return result;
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

static int answered_at_once(struct pollfd *fds, nfds_t count)
{
    if (count != 1 || fds[0].fd < 0 || fds[0].fd >= 1024 || !emptied[fds[0].fd]) return 0;
    emptied[fds[0].fd] = 0;
    fds[0].revents = fds[0].events & POLLIN;
    return 1;
}

int poll(struct pollfd *fds, nfds_t count, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    if (answered_at_once(fds, count)) return 1;
    if (!real_poll) real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    return real_poll(fds, count, timeout);
}

int __poll_chk(struct pollfd *fds, nfds_t count, int timeout, size_t length)
{
    static int (*real_poll_chk)(struct pollfd *, nfds_t, int, size_t);
    if (answered_at_once(fds, count)) return 1;
    if (!real_poll_chk) real_poll_chk = (int (*)(struct pollfd *, nfds_t, int, size_t))dlsym(RTLD_NEXT, "__poll_chk");
    return real_poll_chk(fds, count, timeout, length);
}
