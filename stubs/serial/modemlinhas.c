/*
 * Stand-in for a serial printer's modem lines, preloaded (LD_PRELOAD) into Mono: a printer on a
 * serial port is replaced by a pseudo-terminal (socat) whose output goes to a file, and Mono's
 * SerialPort sets DTR and RTS at Open with ioctls that a pseudo-terminal refuses. This shim lets
 * those modem-line ioctls succeed on a terminal that lacks the lines; every other call goes on
 * to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int r = real_ioctl(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
