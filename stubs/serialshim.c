/* Stand-in for the USB-serial cable's modem lines: lets Mono's SerialPort drive a pseudo-terminal. */
/*
 * Loaded with LD_PRELOAD, it wraps ioctl(). Only when the real call fails with ENOTTY or EINVAL
 * on a tty does it answer the modem-control requests (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC; the
 * bits are kept per fd and CTS/DSR/CD always read as set) and the custom-rate requests
 * (TIOCGSERIAL returns a zeroed serial_struct with baud_base 24000000; TIOCSSERIAL is accepted).
 * Build: gcc -shared -fPIC -O2 -o libserialshim.so serialshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>
#include <linux/serial.h>

#define MAX_FDS 4096

static int modem_bits[MAX_FDS];

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list ap;
    void *arg;
    int rc, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
    {
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    }
    rc = real_ioctl(fd, request, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL))
    {
        return rc;
    }
    saved = errno;
    if (fd < 0 || fd >= MAX_FDS || arg == NULL || !isatty(fd))
    {
        errno = saved;
        return rc;
    }

    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = __atomic_load_n(&modem_bits[fd], __ATOMIC_SEQ_CST) | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
        __atomic_store_n(&modem_bits[fd], *(int *)arg & (TIOCM_DTR | TIOCM_RTS), __ATOMIC_SEQ_CST);
        return 0;
    case TIOCMBIS:
        __atomic_fetch_or(&modem_bits[fd], *(int *)arg & (TIOCM_DTR | TIOCM_RTS), __ATOMIC_SEQ_CST);
        return 0;
    case TIOCMBIC:
        __atomic_fetch_and(&modem_bits[fd], ~*(int *)arg, __ATOMIC_SEQ_CST);
        return 0;
    case TIOCGSERIAL:
        memset(arg, 0, sizeof(struct serial_struct));
        ((struct serial_struct *)arg)->baud_base = 24000000;
        return 0;
    case TIOCSSERIAL:
        return 0;
    default:
        errno = saved;
        return rc;
    }
}
