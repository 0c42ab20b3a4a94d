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
# The pipe stays open until the extension has exited too, so the display outlives the extension's shutdown.
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a sh -c 'mono "$0" "$@" | cat' "$out/AlexaApp.exe" "$@"
fi
mono "$out/AlexaApp.exe" "$@" | cat
