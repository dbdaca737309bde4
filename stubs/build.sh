#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: libUser32.so (system menu calls) and Updater.exe.
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -o out/libUser32.so User32.c
mcs -nologo -out:out/Updater.exe Updater.cs
