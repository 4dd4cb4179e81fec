#!/bin/sh
# Builds the launcher, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests/TalneVel.Tests -c Release -v q -nologo
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path "*net472*" | head -n 1)
xvfb-run -a mono "$runner" tests/TalneVel.Tests/bin/Release/net48/TalneVel.Tests.dll -parallel none "$@"
