#!/bin/bash
# Runs the example host: builds it, starts the tariff database stand-in with its seed data on
# 127.0.0.1:$TARIFF_PORT (14330 unless set) unless one already listens there, and passes the
# command line on, e.g. "bash example/run.sh tier T1". The stand-in keeps running, so a change
# saved in one run is there in the next; "bash example/run.sh stop" ends it.
set -e
cd "$(dirname "$0")/.."
export TARIFF_PORT=${TARIFF_PORT:-14330}
PIDFILE=/tmp/tariff-server-$TARIFF_PORT.pid
if [ "$1" = stop ]; then
	kill "$(cat "$PIDFILE")" && rm -f "$PIDFILE"
	exit 0
fi
dotnet build stubs/TariffServer/TariffServer.csproj -nologo -v q >/dev/null
dotnet build example/Example.csproj -nologo -v q >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/$TARIFF_PORT) 2>/dev/null; then
	nohup mono stubs/TariffServer/bin/Debug/net48/TariffServer.exe "$TARIFF_PORT" >/tmp/tariff-server-$TARIFF_PORT.log 2>&1 &
	echo $! >"$PIDFILE"
	until grep -q listening /tmp/tariff-server-$TARIFF_PORT.log; do sleep 0.2; done
fi
exec mono example/bin/Debug/net48/RegimeHost.exe "$@"
