/* Stands for the modem lines (DTR, RTS, ...) of a real serial port on the socat ptys that stand
 * for serial devices. Linux ptys have none, and Mono's SerialPort.Open sets DTR and RTS, so it
 * fails there with ENOTTY. Preloaded into the program or the tests, this answers the modem-line
 * ioctls that a tty refuses, keeping the lines in a variable.
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 * Use:   LD_PRELOAD=$PWD/stubs/ptymodem.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd)) {
        switch (request) {
        case TIOCMGET: *arg = lines; return 0;
        case TIOCMSET: lines = *arg; return 0;
        case TIOCMBIS: lines |= *arg; return 0;
        case TIOCMBIC: lines &= ~*arg; return 0;
        }
        errno = ENOTTY;
    }
    return result;
}
