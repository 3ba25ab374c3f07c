#!/usr/bin/env bash
# Installs the Debian packages the build, the desktop program and the tests need: Mono and
# libgdiplus to run the net48 desktop program, Xvfb for its windows, GTK for OpenCV's native
# library, and Tesseract with English data for OCR.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends mono-complete libgdiplus xvfb xauth libgtk-3-0 tesseract-ocr tesseract-ocr-eng fonts-dejavu-core
