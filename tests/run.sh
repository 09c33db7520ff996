#!/bin/bash
# Builds the program and the tests, starts the stand-ins (stubs/standins.sh) and runs every test
# under Xvfb with Mono's xunit console runner; ends with "N passed, N failed".
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build src/Program.csproj -nologo -v q
dotnet build tests/Tests.csproj -nologo -v q
bash stubs/standins.sh src/bin/Debug/net48/Program.exe
work=$(mktemp -d)
# The tests keep their preferences, cache, backups, Mono registry and scheduled tasks in their own
# home, apart from the user's; the stand-ins' certificate is trusted there too.
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path "*net48*" | head -1)
export HOME="$work/home" PATH="$root/stubs:$PATH" MONO_IOMAP=all SCHTASKS_DIR="$work/tasks"
mkdir -p "$HOME"
cert-sync --quiet --user stubs/.state/ca.crt
# -noreset: Xvfb resets when its last client leaves, and a window opened during that reset
# finds no display. -appdomains denied: Mono could hang unloading the tests' AppDomain at the end
# (a thread abort caught the timer thread mid-sort).
set +e
xvfb-run -a -s "-screen 0 1600x1000x24 -noreset" mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none -noshadow -appdomains denied | tee "$work/tests.log"
code=${PIPESTATUS[0]}
set -e
sed -nE 's/.*Total: ([0-9]+), Errors: [0-9]+, Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3/p' "$work/tests.log" | tail -1 | { read total failed skipped; echo "$((total - failed - skipped)) passed, $failed failed"; }
exit $code
