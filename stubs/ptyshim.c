/*
 * ptyshim: a stand-in for the modem lines of a serial port, loaded with LD_PRELOAD.
 * Mono's SerialPort.Open sets DTR/RTS with TIOCMGET/TIOCMSET, which a pseudo-terminal
 * (the socat pair that stands in for the cable) does not have: the kernel says ENOTTY.
 * Here those two answer as done (TIOCMGET reads no lines set); every other call passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real == NULL)
    {
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    r = real(fd, request, arg);
    /* 疑似端末にモデム線はない: 成功として返す */
    if (r < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return r;
}
