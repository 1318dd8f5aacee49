#!/bin/sh
# Run by WiRNSMon.exe to start the server (Start, Restart, after an update): WiRNS.exe from this
# folder, in the background, with this folder as its data folder (where the monitor reads the
# logs). It keeps the monitor's environment (locale, MONO_IOMAP, MONO_REGISTRY_PATH).
cd "$(dirname "$0")" && exec mono WiRNS.exe "$(pwd)" </dev/null >/dev/null 2>&1
