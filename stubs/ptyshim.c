/* Stand-in for the serial device of a virtual serial port pair (com0com on Windows), for Linux.
 * socat makes the pair of pseudo-terminals; loaded with LD_PRELOAD, this makes the modem-line
 * ioctls that Mono's SerialPort issues succeed where the kernel answers ENOTTY on a pty:
 * TIOCMGET reports no lines set, TIOCMSET, TIOCMBIS and TIOCMBIC do nothing. All else is unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
