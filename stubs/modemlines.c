/*
 * Stand-in for a USB serial adapter's modem lines, loaded with LD_PRELOAD.
 * Mono's SerialPort.Open sets DTR and RTS with ioctls that a pseudo-terminal refuses with
 * ENOTTY, so the real SerialPort could not open the pty that stands in for the UPS's port.
 * On a terminal, just those requests are answered as done (TIOCMGET reports no line set);
 * every other call goes on to the C library's ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
