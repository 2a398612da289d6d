#!/usr/bin/env bash
# Builds every project in Solrovik.sln and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Solrovik.sln -nologo -v q
dotnet test tests/Solrovik.Patching.Tests --no-build -nologo
