#!/usr/bin/env bash
# Builds every project of the suite; "./build.sh test" also runs every test.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/native/libuser32.so stubs/native/user32.c
dotnet build Suite.sln
if [ "${1:-}" = test ]; then
  export LD_LIBRARY_PATH="$PWD/stubs/native:${LD_LIBRARY_PATH:-}" PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
  xvfb-run -a dotnet test Suite.sln --no-build
fi
