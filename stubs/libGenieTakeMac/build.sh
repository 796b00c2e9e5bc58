#!/bin/sh
# build.sh OUTDIR - builds the libGenieTakeMac stand-in (Linux/X11) into OUTDIR/libGenieTakeMac.dylib.
# The name is the one Native.cs loads; dlopen reads the ELF file whatever its extension.
# Needs: gcc, libx11-dev, libxext-dev, libxtst-dev, libxres-dev, libjpeg-dev, libtesseract-dev (Debian, x86-64 or arm64).
set -eu
out=${1:?usage: build.sh OUTDIR}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
gcc -std=c11 -O2 -Wall -Wextra -Wno-unused-parameter -fPIC -shared -fvisibility=hidden \
    -o "$out/libGenieTakeMac.dylib" "$here/host.c" "$here/x11.c" "$here/media.c" \
    -lXRes -lXtst -lXext -lX11 -ljpeg -ltesseract -lgomp -lpthread -lm
echo "built $out/libGenieTakeMac.dylib"
