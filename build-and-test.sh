#!/usr/bin/env bash
# Builds every project and runs every test suite; exits non-zero when any fails.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SemanticSearch.sln
status=0
dotnet test tests/LibraryTests/LibraryTests.csproj --no-build --logger "console;verbosity=normal" || status=1
exit $status
