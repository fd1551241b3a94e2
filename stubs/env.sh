# Sourced by test.sh and stubs/start.sh: builds the Windows API stand-in (stubs/win32) and points Mono at it.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
if [ ! -f "$stubs_dir/win32/libwin32stub.so" ] || [ "$stubs_dir/win32/win32.c" -nt "$stubs_dir/win32/libwin32stub.so" ]; then
  cc -shared -fPIC -O2 -o "$stubs_dir/win32/libwin32stub.so" "$stubs_dir/win32/win32.c"
fi
export MONO_CONFIG="$stubs_dir/mono.config"
export LD_LIBRARY_PATH="$stubs_dir/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# runs under Xvfb when there is no display
run_gui() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" "$@"; fi; }
# starts stubs/outside.py (the outside servers) in the background, trusts its certificate for Mono and
# exports http_proxy to it; stop_outside ends it. Its options go to outside.py: --updates DIR (the update host's
# folder), --weather FILE (the IP look-up's place and the weather host's table)
start_outside() {
  local ready; ready=$(mktemp -u)
  python3 "$stubs_dir/outside.py" --ready "$ready" "$@" & outside_pid=$!
  for _ in $(seq 100); do [ -s "$ready" ] && break; sleep 0.1; done
  local port cert; read -r port cert < "$ready"; rm -f "$ready"
  cert-sync --user --quiet "$cert" >/dev/null
  export http_proxy=http://127.0.0.1:$port
}
stop_outside() { kill "$outside_pid" 2>/dev/null || true; }
