#!/bin/sh
# Starts the Alexa app stand-in, which starts the desktop extension like the Alexa UWP app does.
# Build first (see README). Stand-in state lives under $STANDIN_HOME (default ~/.standin).
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
export STANDIN_HOME="${STANDIN_HOME:-$HOME/.standin}"
export MONO_REGISTRY_PATH="$STANDIN_HOME/registry"
export MONO_EVENTLOG_TYPE="local:$STANDIN_HOME/eventlog"
export PATH="$out/bin:$PATH"
mkdir -p "$STANDIN_HOME"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$out/AlexaApp.exe" "$@"
fi
exec mono "$out/AlexaApp.exe" "$@"
