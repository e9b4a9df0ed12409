#!/usr/bin/env bash
# Builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElneZo.SupportAssist.slnx
dotnet test ElneZo.SupportAssist.slnx --no-build
