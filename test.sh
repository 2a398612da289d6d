#!/usr/bin/env bash
# Builds every project in Solrovik.sln and runs all tests: the patching library's on .NET 10, the
# Windows Forms launcher's with xunit's console runner under Mono, on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Solrovik.sln -nologo -v q
dotnet test tests/Solrovik.Patching.Tests --no-build -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export MONO_IOMAP=all
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Solrovik.Tests/bin/Debug/net48/Solrovik.Tests.dll -parallel none -noshadow
