#!/usr/bin/env bash
# Builds the solution and runs every test under Mono. Usage: bash run-tests.sh [xunit.console options]
# The runner is copied beside the tests and runs them in its own AppDomain, so the program folder
# the libraries write under (data\, Logs\) is the tests' own output folder, with a trailing
# separator as on Windows.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BackEnd.sln -nologo -v:q
out=tests/bin/Debug/net48
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* "$out/"
# The service's shipped settings are the runner's (the process's) configuration.
cp 008_BELRETIAWinService/App.config "$out/xunit.console.exe.config"
mono "$out/xunit.console.exe" "$out/BackEnd.Tests.dll" -noappdomain -parallel none "$@"
