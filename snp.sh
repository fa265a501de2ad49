#!/usr/bin/env bash
# ./snp.sh test                                        build everything and run the tests
# ./snp.sh device <marks> <upload> <model> <FW>        the device stand-in on a socat pty pair
# ./snp.sh example <port> <job> [args]                 a job of the example
set -e
cd "$(dirname "$0")"
shim=$PWD/stubs/bin/libptyshim.so
mkdir -p stubs/bin
gcc -shared -fPIC -o "$shim" stubs/ptyshim.c -ldl
build() { for p in "$@"; do out=$(dotnet build -nologo -v q "$p" 2>&1) || { echo "$out"; exit 1; }; done; }
case "$1" in
    test)
        build stubs example
        LD_PRELOAD=$shim dotnet test tests
        ;;
    device)
        shift
        build stubs
        dir=${SNP_PTY_DIR:-/tmp/snp}
        mkdir -p "$dir"
        rm -f "$dir/pc" "$dir/device"
        socat pty,raw,echo=0,link="$dir/pc" pty,raw,echo=0,link="$dir/device" &
        trap 'kill $! 2>/dev/null' EXIT
        while [ ! -e "$dir/pc" ] || [ ! -e "$dir/device" ]; do sleep 0.1; done
        echo "PC's end: $dir/pc"
        LD_PRELOAD=$shim mono stubs/bin/Debug/net48/Device.exe "$dir/device" "$@"
        ;;
    example)
        shift
        build example
        LD_PRELOAD=$shim mono example/bin/Debug/net48/Example.exe "$@"
        ;;
    *)
        sed -n '2,4p' "$0"
        exit 2
        ;;
esac
