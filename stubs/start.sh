#!/bin/bash
# Builds the program, starts the stand-ins (standins.sh) and runs the program with them, under the
# current X display or else under Xvfb. Arguments go to the program (see README for the options):
#   bash stubs/start.sh                  the window
#   bash stubs/start.sh --check-updates  a command
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/Program.csproj" -nologo -v q >/dev/null
program=$root/src/bin/Debug/net48/Program.exe
bash "$root/stubs/standins.sh" "$program"
export PATH="$root/stubs:$PATH" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono "$program" "$@"; fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$program" "$@"
