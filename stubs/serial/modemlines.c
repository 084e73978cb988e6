/*
 * Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD.
 * A pseudo-terminal has no modem lines, so the ioctls that Mono's SerialPort sends on Open,
 * on RtsEnable/DtrEnable and on BreakState fail there with ENOTTY ("Inappropriate ioctl for
 * device"). Where the real ioctl fails so, this shim keeps the line states itself: TIOCMSET,
 * TIOCMBIS and TIOCMBIC change them, TIOCMGET reads them back, the break calls succeed.
 * Every other call, and every call on a real serial port, goes to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET: *(int *)argument = modem_lines; return 0;
        case TIOCMSET: modem_lines = *(int *)argument; return 0;
        case TIOCMBIS: modem_lines |= *(int *)argument; return 0;
        case TIOCMBIC: modem_lines &= ~*(int *)argument; return 0;
        case TIOCSBRK:
        case TIOCCBRK: return 0;
        }
    }
    return result;
}
