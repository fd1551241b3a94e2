#!/usr/bin/env bash
# Starts one program of the product here, on the stand-ins in stubs/:
#   bash stubs/start.sh updater --pid N --old PATH --new PATH
#   bash stubs/start.sh toolbox
#   bash stubs/start.sh atelier
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
. "$root/stubs/env.sh"
prog=${1:?usage: stubs/start.sh updater|toolbox|atelier [ARGS]}
shift
build() { [ -f "$root/$1/bin/Debug/net48/$2" ] || dotnet build "$root/$1" -nologo -v q >&2; }
case $prog in
  updater)
    # The updater deletes its own file when done, so it runs from a temporary copy, as the toolbox runs it.
    build RennoTec RennoTec.exe
    tmp=$(mktemp -d)
    cp "$root/RennoTec/bin/Debug/net48/RennoTec.exe" "$tmp/RennoTec.exe"
    run_gui mono "$tmp/RennoTec.exe" "$@"
    ;;
  toolbox)
    # The toolbox's web requests go through the outside servers' stand-in (http_proxy).
    build WelriVik WelriVik.exe
    start_outside
    trap stop_outside EXIT
    run_gui mono "$root/WelriVik/bin/Debug/net48/WelriVik.exe" "$@"
    ;;
  atelier)
    # The power-plan tool in a working folder holding the powercfg/reg stand-ins, on a registry seeded
    # like a fresh Windows (a new one unless MONO_REGISTRY_PATH names one).
    build Atelier Atelier.exe
    . "$root/stubs/atelier/setup.sh"
    export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$(mktemp -d)}
    work=$(mktemp -d)
    atelier_setup "$work"
    cd "$work"
    run_gui mono "$root/Atelier/bin/Debug/net48/Atelier.exe" "$@"
    ;;
  *) echo "unknown program: $prog" >&2; exit 2 ;;
esac
