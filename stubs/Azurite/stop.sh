#!/usr/bin/env bash
# Stops what start.sh started (stand-ins for Azure Blob Storage and its sign-in).
# Usage: bash stubs/Azurite/stop.sh [WORK]
work=${1:-.ci/work}
for name in azurite mi; do
    [ -f "$work/$name.pid" ] && kill "$(cat "$work/$name.pid")" 2>/dev/null
    rm -f "$work/$name.pid"
done
true
