#!/usr/bin/env bash
# Builds every project and runs every test suite; exits non-zero when any fails.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SemanticSearch.sln
status=0
dotnet test tests/LibraryTests/LibraryTests.csproj --no-build --logger "console;verbosity=normal" || status=1
# The program's tests (net48, Windows Forms) run under Mono, on a virtual X display when none is set.
xunit="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
(cd tests/ProgramTests/bin/Debug/net48 && "${display[@]}" mono "$xunit" ProgramTests.dll -noshadow) || status=1
exit $status
