#!/usr/bin/env bash
# Builds and starts the example with the stand-ins it needs: the SQL Server stand-in (sa password
# from SA_PASSWORD, data in STANDIN_DATA) and sc.exe, dism.exe and setup.exe on PATH.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all STANDIN_DATA=${STANDIN_DATA:-/tmp/installerlib-standins}
dotnet build -v q -nologo "$top/example/Example.csproj" >/dev/null
mkdir -p "$STANDIN_DATA"
export SC_SERVICES_FILE=${SC_SERVICES_FILE:-$STANDIN_DATA/sc-services.txt}
export IIS_APPLICATIONHOST_CONFIG=${IIS_APPLICATIONHOST_CONFIG:-$STANDIN_DATA/applicationHost.config}
python3 "$top/stubs/sqlserver/sqlserver.py" --data "$STANDIN_DATA/sql" --sa-password "${SA_PASSWORD:-Sa_Passw0rd!}" &
sqlserver=$!
trap 'kill $sqlserver' EXIT
sleep 1
cd "$top/example/bin/Debug/net48"
PATH="$top/stubs/WindowsTools/bin/Debug/net48:$PATH" mono Example.exe "$@"
