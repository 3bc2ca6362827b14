#!/usr/bin/env bash
# Builds every project of the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Slides.sln
dotnet test Slides.sln --no-build
# Form1 of LicenceManipulation (net48 Windows Forms) runs under Mono and Xvfb, and so does the Converter's
# conversion log (no WPF): their net48 tests are run by xunit.console.
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/LicenceManipulation.MonoTests/bin/Debug/net48/LicenceManipulation.MonoTests.dll tests/Converter.MonoTests/bin/Debug/net48/Converter.MonoTests.dll
