#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
# Extra arguments go to the xunit console runner (e.g. -class TalneVel.Tests.StartTests).
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests/TalneVel.Tests -c Release -v q -nologo
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path "*net472*" | head -n 1)
export XDG_DATA_HOME="$(mktemp -d)"
xvfb-run -a mono "$runner" tests/TalneVel.Tests/bin/Release/net48/TalneVel.Tests.dll -parallel none -noshadow "$@" | tee "$XDG_DATA_HOME/run.log"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$XDG_DATA_HOME/run.log" | { read -r total errors failed; echo "$((total - failed)) passed, $((failed + errors)) failed"; }
