#!/usr/bin/env bash
# Builds the scheduler and starts it with the given job names (every scheduled job when none is
# named). The database "wrench" of the loopback PostgreSQL server is created on first use.
set -euo pipefail
source "$(dirname "$0")/services.sh"
cd "$ROOT"
# The code keeps its temporary files in %TEMP%, as on Windows.
export TEMP="${TEMP:-/tmp}"
dotnet build src/WrenchScheduler.csproj -c Release -nologo -v q -clp:ErrorsOnly
start_postgres
create_database wrench keep
start_pop3
cd src/bin/Release/net48
MONO_IOMAP=all exec xvfb-run -a mono WrenchScheduler.exe "$@"
