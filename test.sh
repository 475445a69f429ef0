#!/usr/bin/env bash
# Installs what is missing (Mono, the PowerShell tool), builds the solution and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
if [ ! -x .tools/pwsh ]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >/dev/null
fi

export MONO_IOMAP=all
export PATH="$PWD/stubs/bin:$PWD/.tools:$PATH"
dotnet build Velvenor.NetEcm.slnx
dotnet test Velvenor.NetEcm.slnx --no-build
