#!/bin/sh
# Stand-in for run.bat, which the program runs from StreamingAssets as `run.bat <token> [true]`
# (src/UI/MainInterface.cs) to start the simulator's helper server. It execs the simconnect_ws
# stand-in beside it with the same arguments, through `dotnet exec`: the process takes the name
# simconnect_ws once it listens, so the program's process check finds a serving helper (the
# apphost's name would show while .NET starts; .NET names a process after argv[0] or argv[1] when
# they start with its kernel name, hence `exec` before the dll). Its standard input is the file in env SIM_INPUT
# when set (a FIFO, say), else /dev/null, so that it never takes the lines the start reads from
# its own standard input.
cd "$(dirname "$0")" || exit 1
if [ -z "$DOTNET_ROOT" ] && command -v dotnet >/dev/null 2>&1; then
  DOTNET_ROOT=$(dirname "$(readlink -f "$(command -v dotnet)")"); export DOTNET_ROOT
fi
exec "${DOTNET_ROOT:+$DOTNET_ROOT/}dotnet" exec ./simconnect_ws.dll "$@" < "${SIM_INPUT:-/dev/null}"
