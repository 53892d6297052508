#!/bin/sh
# Builds both programs, their stand-ins and the tests, then runs the tests under Mono in a virtual
# display (QuateBex's test opens its window). Login's test makes an account, so it needs root.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow
