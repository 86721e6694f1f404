#!/usr/bin/env python3
"""机械手替身(stand-in for the two robot hands, there is no serial hardware here).

hand_device.py oy <link> [id]    OYMotion 灵巧手(默认 id 2)
hand_device.py lannorix <link>   Lannorix 舵机控制器

创建一个原始模式的伪终端,自己保留从端句柄(程序关闭串口时不会挂断),把 <link>(如 /dev/ttyUSB0)
链接到它,即"插入";Ctrl-C 或 SIGTERM 删除链接,即"拔出"。
"""
import os
import pty
import re
import signal
import sys
import tty


def lrc(data):
    value = 0
    for byte in data:
        value ^= byte
    return value


def fingers(data):
    """六指位置(小端16位)与速度"""
    return ([data[k] | data[k + 1] << 8 for k in range(0, 18, 3)], [data[k + 2] for k in range(0, 18, 3)])


def oy_frames(master, hand_id):
    buffer = bytearray()
    while True:
        buffer += os.read(master, 4096)
        while True:
            start = buffer.find(b"\x55\xaa")
            if start < 0:
                del buffer[:-1]
                break
            del buffer[:start]
            if len(buffer) < 6 or len(buffer) < 7 + buffer[5]:
                break
            frame = bytes(buffer[:7 + buffer[5]])
            del buffer[:len(frame)]
            dst, src, cmd, data = frame[2], frame[3], frame[4], frame[6:-1]
            if lrc(frame[2:-1]) != frame[-1]:
                print("LRC 错误,丢弃:", frame.hex(" ").upper(), flush=True)
            elif dst == hand_id:
                oy_answer(master, hand_id, src, cmd, data)


def oy_answer(master, hand_id, src, cmd, data):
    if cmd == 0x00:
        reply = bytes([src, hand_id, 0x00, 0x02, 0x01, 0x00])
        os.write(master, b"\x55\xaa" + reply + bytes([lrc(reply)]))
        print("ID 扫描: id %d 应答协议版本" % hand_id, flush=True)
    elif cmd in (0x51, 0x4F) and len(data) == 18:
        position, speed = fingers(data)
        print("%s 位置 %s 速度 %s" % ("实时(51)" if cmd == 0x51 else "录制(4F)", position, speed), flush=True)
    elif cmd == 0x09:
        print("手指限位查询(09)", flush=True)
    else:
        print("指令 %02X 数据 %s" % (cmd, data.hex(" ").upper()), flush=True)


def lannorix_commands(master):
    text, targets = "", {}
    while True:
        text += os.read(master, 4096).decode("ascii", "replace")
        for group in re.findall(r"\{[^{}]*\}|\$RST!", text):
            if group == "$RST!":
                print("重启控制器($RST!)", flush=True)
            for servo, pwm, time in re.findall(r"#(\d{3})P(\d{4})T(\d{4})!", group):
                if targets.get(servo) != (pwm, time):
                    targets[servo] = (pwm, time)
                    print("舵机 #%s P%s T%s" % (servo, pwm, time), flush=True)
        text = text[max(text.rfind("}"), text.rfind("!")) + 1:]


def main():
    if len(sys.argv) < 3 or sys.argv[1] not in ("oy", "lannorix"):
        sys.exit(__doc__)
    kind, link = sys.argv[1], sys.argv[2]
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("插入 %s -> %s" % (link, os.ttyname(slave)), flush=True)
    try:
        if kind == "oy":
            oy_frames(master, int(sys.argv[3]) if len(sys.argv) > 3 else 2)
        else:
            lannorix_commands(master)
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(link)
        print("拔出 %s" % link, flush=True)


if __name__ == "__main__":
    main()
