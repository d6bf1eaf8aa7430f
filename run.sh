#!/usr/bin/env bash
# ./run.sh        builds if needed, starts the SQL Server stand-in (stubs/SqlServer) on run/WPT.db and the
#                 web services under fastcgi-mono-server4 behind nginx, prints the pages and runs until stopped.
# ./run.sh test   the same on a fresh database, then runs the tests and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run && chmod 1777 run
dotnet build src/WPT_WebService.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServerStandIn.csproj -nologo -v q
export WPT_URL=http://127.0.0.1:8085/
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 130' INT TERM
wait_for() { for _ in $(seq 120); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done; echo "not ready: $*" >&2; exit 1; }

[ "${1:-}" = test ] && rm -f run/WPT.db
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe src/Web.config run/WPT.db db/WPT.sql > run/sqlserver.log 2>&1 &
pids+=($!)
fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9005 > run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$PWD/" -e run/nginx-error.log -c "$PWD/nginx.conf" &
pids+=($!)
wait_for grep -q listening run/sqlserver.log
wait_for curl -sf "${WPT_URL}UploadService.asmx"
wait_for curl -sf "${WPT_URL}Service.asmx"

if [ "${1:-}" = test ]; then
    dotnet build tests/Tests.csproj -nologo -v q
    mono "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
else
    echo "Service:       ${WPT_URL}Service.asmx"
    echo "UploadService: ${WPT_URL}UploadService.asmx"
    wait
fi
