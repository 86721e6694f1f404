#!/usr/bin/env bash
# 动捕软件数据广播替身(stand-in for the mocap software's "MS数据广播"):
# 在 127.0.0.1:<port> 上,把帧文件的每一行(一帧 JSON)循环发给连上的客户端。
# 用法: mocap_broadcast.sh <port> <frames file> [seconds between frames]
if [ "$1" = "--serve" ]; then
    while true; do
        while IFS= read -r line; do printf '%s\n' "$line"; sleep "$DELAY"; done < "$FRAMES"
    done
fi
[ $# -ge 2 ] || { echo "用法: $0 <port> <frames file> [seconds between frames]" >&2; exit 2; }
export FRAMES="$(realpath "$2")" DELAY="${3:-1}"
exec socat TCP-LISTEN:"$1",bind=127.0.0.1,reuseaddr,fork EXEC:"$(realpath "$0") --serve"
