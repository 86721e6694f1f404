/*
 * 串口 modem 线替身(stand-in for a serial line's modem signals):
 * 伪终端不支持 modem 线的 ioctl,Mono 的 SerialPort.Open() 设置 DTR/RTS 时会因 ENOTTY 失败。
 * 用 LD_PRELOAD 载入本库:内核对 TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC 回答 ENOTTY 时由本库应答,
 * 其余调用原样转发。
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
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || !arg)
        return result;
    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = modem_lines; return 0;
    case TIOCMSET: modem_lines = *bits; return 0;
    case TIOCMBIS: modem_lines |= *bits; return 0;
    case TIOCMBIC: modem_lines &= ~*bits; return 0;
    }
    return result;
}
