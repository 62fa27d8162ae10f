#!/bin/sh
# Starts the Quarazo Sync Client. WelteNex.exe runs under a copy of the Mono runtime named
# WelteNex, so that other processes (the Outlook add-in, AppRestarter) find the client by that name.
d=$(cd "$(dirname "$0")" && pwd)
if [ ! -x "$d/runtime/WelteNex" ]; then
    mkdir -p "$d/runtime" && cp "$(command -v mono-sgen)" "$d/runtime/WelteNex"
fi
MONO_IOMAP=all exec "$d/runtime/WelteNex" "$d/WelteNex.exe" "$@"
