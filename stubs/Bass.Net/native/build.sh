#!/usr/bin/env bash
# Builds the native TAGS stand-in (libtags.so) against Debian's TagLib C bindings (libtagc0-dev);
# Bass.Net.csproj copies it to the output when it exists.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p ../bin/native
gcc -shared -fPIC -O2 -Wall -o ../bin/native/libtags.so tags.c $(pkg-config --cflags --libs taglib_c) -lpthread
