#!/usr/bin/env bash
# Builds everything and runs the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
dotnet build tests/Tests.csproj -nologo -v quiet -clp:ErrorsOnly
. ./env.sh
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll "$@"
