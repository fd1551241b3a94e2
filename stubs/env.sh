# Sourced by test.sh and stubs/start.sh: builds the Windows API stand-in (stubs/win32) and points Mono at it.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
if [ ! -f "$stubs_dir/win32/libwin32stub.so" ] || [ "$stubs_dir/win32/win32.c" -nt "$stubs_dir/win32/libwin32stub.so" ]; then
  cc -shared -fPIC -O2 -o "$stubs_dir/win32/libwin32stub.so" "$stubs_dir/win32/win32.c"
fi
export MONO_CONFIG="$stubs_dir/mono.config"
export LD_LIBRARY_PATH="$stubs_dir/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# runs under Xvfb when there is no display
run_gui() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" "$@"; fi; }
