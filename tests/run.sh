#!/usr/bin/env bash
# Builds the editor and its tests, then runs the editor's own --test mode on the sample and the
# xunit tests, both under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/EditorTests -c Release
out=$(mktemp -d)
xvfb-run -a mono src/bin/Release/net48/Editor.exe --test src/sample.csv "$out/export.csv"
echo "--test mode passed"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/EditorTests/bin/Release/net48/EditorTests.dll -parallel none -noappdomain
