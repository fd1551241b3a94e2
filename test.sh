#!/usr/bin/env bash
# Builds the stand-ins and the solution, runs every test under Xvfb and Mono, and prints the runner's summary.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build Program.sln -nologo -v q
export MONO_REGISTRY_PATH=$(mktemp -d)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
# The tests' own home folder, so nothing they do (Desktop, HKCU, trusted certificates) reaches the user's.
export HOME=$(mktemp -d)
# the update host serves this folder (UpdateTests put update.json and the new exe there); the weather hosts the table
export OUTSIDE_UPDATES=$(mktemp -d)
start_outside --updates "$OUTSIDE_UPDATES" --weather tests/weather.txt >/dev/null
trap stop_outside EXIT
# The power-plan tool's tests run in a working folder holding the powercfg/reg stand-ins.
. stubs/atelier/setup.sh
export ATELIER_WORK=$(mktemp -d)
atelier_setup "$ATELIER_WORK"
log=$(mktemp)
status=0
xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none -noappdomain >"$log" 2>&1 || status=$?
grep -E "\[FAIL\]|^\s+(Assert|Expected|Actual|at )" "$log" | head -200 || true
sed -n '/TEST EXECUTION SUMMARY/,$p' "$log"
if [ $status -ne 0 ]; then tail -40 "$log"; exit $status; fi
grep -qE "Total: [1-9]" "$log" || { echo "no test ran"; tail -40 "$log"; exit 1; }
