#!/usr/bin/env bash
# Builds every part and runs all tests. Installs and starts what the tests need.
set -euo pipefail
cd "$(dirname "$0")"
apt-get update -qq && apt-get -o DPkg::Lock::Timeout=600 install -y -qq poppler-utils >/dev/null

dotnet build Program.sln -nologo -v q
source tests/TouristService/servers.sh  # MariaDB and Samba for the 002 tests, stopped on exit
dotnet test tests/Tests.csproj --no-build -nologo
