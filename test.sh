#!/bin/bash
# Builds the library, the stand-ins, the example and the tests, then runs the tests under Mono
# (in a virtual X display when no DISPLAY is set).
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
PACKAGES=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
RUNNER="$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
if [ -z "$DISPLAY" ]; then
	exec xvfb-run -a mono "$RUNNER" tests/bin/Debug/net48/BelneLia.AURegimePricing.Tests.dll
fi
exec mono "$RUNNER" tests/bin/Debug/net48/BelneLia.AURegimePricing.Tests.dll
