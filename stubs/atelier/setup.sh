# Sourced by stubs/start.sh and test.sh after stubs/env.sh. atelier_setup DIR makes DIR the power-plan tool's
# working folder and seeds Mono's registry (MONO_REGISTRY_PATH) the way a fresh Windows holds it.
# Core starts "System32\powercfg.exe" relative to its working folder: Mono checks that name as one file and
# then starts it through the path with the backslash turned into a slash, so both must exist.
atelier_setup() {
  local dir=$1 src=$stubs_dir/atelier
  if [ ! -f "$src/tools.exe" ] || [ "$src/tools.cs" -nt "$src/tools.exe" ]; then
    mcs -nologo -out:"$src/tools.exe" "$src/tools.cs"
  fi
  mkdir -p "$dir/System32"
  for t in powercfg reg; do cp "$src/tools.exe" "$dir/System32/$t.exe"; cp "$src/tools.exe" "$dir/System32\\$t.exe"; done
  # fresh.reg: the Balanced plan (active), High performance, a few PowerSettings, and this machine's
  # processor as Windows describes it under HARDWARE\DESCRIPTION.
  { cat "$src/fresh.reg"
    awk -F': *' '/^vendor_id/ && !v {v=$2} /^model name/ && !n {n=$2}
      END { printf "\r\n[HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0]\r\n"
        printf "\"ProcessorNameString\"=\"%s\"\r\n\"VendorIdentifier\"=\"%s\"\r\n", n, v }' /proc/cpuinfo
  } > "$dir/fresh.reg"
  (cd "$dir" && mono 'System32\reg.exe' import fresh.reg >/dev/null)
}
