#!/usr/bin/env bash
# Builds the scheduler, its stand-ins and its tests, then runs every test against a database of its
# own on the loopback PostgreSQL server, which it starts and stops.
set -euo pipefail
source "$(dirname "$0")/services.sh"
cd "$ROOT"
# The code keeps its temporary files in %TEMP%, as on Windows.
export TEMP="${TEMP:-/tmp}"
dotnet build tests/Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly
trap stop_services EXIT
start_postgres
create_database wrench_test
start_pop3
export WRENCH_TEST_DB="Host=127.0.0.1;Port=5432;Database=wrench_test;Username=wrench;Password=wrench"
MONO_IOMAP=all xvfb-run -a mono tests/bin/Release/net48/WrenchScheduler.Tests.exe "$@"
