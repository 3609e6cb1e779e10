#!/usr/bin/env bash
# Builds the launcher, TacticalOptionsTest and the tests, starts the stand-in server (offering the
# built launcher as 99.0.0 with a changed byte, for the self-update refusal) and runs the tests
# under Xvfb. Run as root from anywhere: bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -c Release GhostSentinel.csproj
bash stubs/server.sh start bin/Release/net48/GhostSentinel.exe 99.0.0 --corrupt
trap 'bash stubs/server.sh stop' EXIT
xvfb-run -a dotnet test -c Release tests/GhostSentinel.Tests.csproj
