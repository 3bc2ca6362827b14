#!/usr/bin/env bash
# Builds every project of the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Slides.sln
dotnet test Slides.sln --no-build
