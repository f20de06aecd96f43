/*
 * A stand-in for what this machine lacks, not part of the program: an LD_PRELOAD library that
 * lets Mono's real SerialPort open a pseudo-terminal. SerialPort.Open reads and sets the modem
 * lines (DTR, RTS) with the TIOCMGET and TIOCMSET ioctls; a pty has no modem lines, Linux since
 * 5.13 answers ENOTTY, and Mono takes that as a failure. Here those two calls succeed on such a
 * device (TIOCMGET reports no lines set); every other call goes to the real ioctl.
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
