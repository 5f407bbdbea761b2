/*
 * ptyfix.c - part of the stand-in for the ДИП-2 hardware (stubs/dip2_line.py), not used with
 * the real device.
 *
 * Mono 6.8's SerialPort.Open fails on a pseudo-terminal with "Inappropriate ioctl for device",
 * because the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) are not supported on a
 * pty. This LD_PRELOAD library wraps ioctl(): when one of those requests fails with ENOTTY or
 * EINVAL it succeeds instead (TIOCMGET reports CTS, DSR and CD up). Every other call passes
 * through unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o <out>/libptyfix.so stubs/ptyfix.c -ldl
 * Use:   LD_PRELOAD=<out>/libptyfix.so mono Dip2Tool.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    if (!real_ioctl) {
        errno = ENOSYS;
        return -1;
    }

    rc = real_ioctl(fd, request, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL))
        return rc;

    switch (request) {
    case TIOCMGET:
        if (arg)
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
        return 0;
    default:
        return rc;
    }
}
