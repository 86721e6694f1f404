#!/usr/bin/env bash
# 启动程序:构建缺少的部分,预载 modem 线替身库,运行场景
set -e
cd "$(dirname "$0")"
[ -f stubs/modemlines.so ] || gcc -shared -fPIC -O2 -o stubs/modemlines.so stubs/modemlines.c -ldl
[ -f example/bin/Debug/net48/MocapDemo.exe ] || dotnet build example -v q -nologo
LD_PRELOAD="$PWD/stubs/modemlines.so" exec mono example/bin/Debug/net48/MocapDemo.exe
