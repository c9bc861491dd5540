#!/bin/bash
# Builds the program and its tests, then runs every test with the xunit console runner under mono and Xvfb,
# inside the private network that stubs/netns.sh makes (discovery broadcasts, so never on the host network; needs root).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/UniversalUpgradeTool.Tests -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# a HOME of its own: Mono's file dialog and the user settings start as on a new machine
home=$(mktemp -d); trap 'rm -rf "$home"' EXIT
HOME="$home" NS="${NS:-uut$$}" stubs/netns.sh xvfb-run -a mono "$runner" tests/UniversalUpgradeTool.Tests/bin/Debug/net48/UniversalUpgradeTool.Tests.dll -noappdomain
