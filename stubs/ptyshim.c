/* Stands in for a real serial port's modem lines. Loaded with LD_PRELOAD into the process that
 * opens a pseudo-terminal through Mono's SerialPort: a pty has no DTR or RTS, so the modem-line
 * ioctls fail with ENOTTY and Open gives up. Every ioctl is passed on; only where TIOCMGET,
 * TIOCMSET, TIOCMBIS or TIOCMBIC fails with ENOTTY is success reported (TIOCMGET: no line set). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!next)
        next = (int (*)(int, unsigned long, void *)) dlsym(RTLD_NEXT, "ioctl");
    result = next(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *) arg = 0;
        return 0;
    }
    return result;
}
