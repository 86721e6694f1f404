#!/usr/bin/env bash
# 构建全部并运行测试(预载 modem 线替身库)
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/modemlines.so stubs/modemlines.c -ldl
dotnet build example -nologo -v q
LD_PRELOAD="$PWD/stubs/modemlines.so" dotnet test tests -nologo "$@"
