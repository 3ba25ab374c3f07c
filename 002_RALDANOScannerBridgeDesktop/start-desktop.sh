#!/usr/bin/env bash
# Starts the built desktop program under Mono through a link named RALDANO.ScannerBridge.Desktop, so
# the service's process check finds it; under Xvfb when no display is set.
# Usage: start-desktop.sh [program arguments...]; set DTWAIN_STANDIN_DIR to the stand-in scanner folder.
set -eu
exe="$(cd "$(dirname "$0")" && pwd)/bin/Debug/net48/RALDANO.ScannerBridge.Desktop.exe"
link="$(mktemp -d)/RALDANO.ScannerBridge.Desktop"
ln -s "$(command -v mono)" "$link"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a "$link" "$exe" "$@"
fi
exec "$link" "$exe" "$@"
