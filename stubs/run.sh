#!/usr/bin/env bash
# Runs a command with this project's stand-ins: the pty shim (LD_PRELOAD), a socat pair of
# pseudo-terminals /dev/ttyUSB90 <-> /dev/ttyUSB91 in place of a com0com pair, a mosquitto broker on
# 127.0.0.1:1883, and Xvfb when there is no display. Each is started only when it is not there
# already, and what was started here is ended when the command ends.
#   usage: bash stubs/run.sh COMMAND [ARGS...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
shim=$here/bin/ptyshim.so
if [ ! -f "$shim" ] || [ "$here/ptyshim.c" -nt "$shim" ]; then
  mkdir -p "$here/bin" && gcc -shared -fPIC -o "$shim" "$here/ptyshim.c" -ldl || exit 1
fi

pids=()
trap '[ ${#pids[@]} -eq 0 ] || { kill "${pids[@]}"; wait; } 2>/dev/null' EXIT

if [ ! -e /dev/ttyUSB90 ] || [ ! -e /dev/ttyUSB91 ]; then
  rm -f /dev/ttyUSB90 /dev/ttyUSB91
  socat pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link=/dev/ttyUSB91 &
  pids+=($!)
  for _ in $(seq 50); do [ -e /dev/ttyUSB91 ] && break; sleep 0.1; done
fi

listening() { (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null; }
if ! listening; then
  conf=$(mktemp)
  printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > "$conf"
  mosquitto -c "$conf" >"$conf.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 50); do listening && break; sleep 0.1; done
fi

export LD_PRELOAD=$shim${LD_PRELOAD:+:$LD_PRELOAD}
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a "$@"
else
  "$@"
fi
