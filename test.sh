#!/usr/bin/env bash
# Builds the library, the stand-in robot and the tests, and runs the tests with Mono under Xvfb,
# installing Mono, libgdiplus and Xvfb first where they are missing.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-devel libgdiplus xvfb xauth >/dev/null 2>&1; then
	sudo=$([ "$(id -u)" = 0 ] || echo sudo)
	$sudo apt-get update
	$sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libgdiplus xvfb xauth
fi
dotnet build tests
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/PalroSelector.Tests.dll -parallel none
