#!/bin/sh
# The start command: builds the stand-ins of stubs/, then runs fwupgrdtool.exe (built by
# dotnet build) under Mono and Xvfb from its folder, passing the arguments on. SystemRoot names
# the folder whose system32 holds the drivers (default stubs/Windows: tbs.dll, tpmddl.dll,
# ifxtpm.dll); tpm.dll is used when it lies in bin/Debug/net48.
set -e
root=$(cd "$(dirname "$0")" && pwd)
make -s -C "$root/stubs"
test -f "$root/bin/Debug/net48/fwupgrdtool.exe" || dotnet build -v q -nologo "$root/fwupgrdtool.csproj"
cd "$root/bin/Debug/net48"
export SystemRoot="${SystemRoot:-$root/stubs/Windows}" MONO_IOMAP=all
export LD_LIBRARY_PATH="$SystemRoot/system32:$root/stubs:."
exec xvfb-run -a mono fwupgrdtool.exe "$@"
