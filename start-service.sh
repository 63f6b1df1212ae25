#!/bin/bash
# Starts the PullApps service here (see README): writes its configuration into Mono's machine registry,
# serves SHARE_FOLDER through stubs/share and runs AppV_SelfService.exe under mono-service.
# Usage: ./start-service.sh SHARE_FOLDER [PORT]     Stop: ./start-service.sh stop
set -e
cd "$(dirname "$0")"
RUN=${PULLAPPS_RUN:-/tmp/pullapps}
if [ "$1" = stop ]; then
    kill "$(cat "$RUN/service.pid")" "$(cat "$RUN/share.pid")" 2>/dev/null || true
    exit 0
fi
SHARE=$(realpath "$1")
PORT=${2:-8086}
URI=http://127.0.0.1:$PORT
BIN=$PWD/AppV_SelfService/bin/Debug/net48
dotnet build AppV_SelfService/AppV_SelfService.csproj -v q -nologo
dotnet build stubs/share/ShareServer.csproj -v q -nologo
mkdir -p "$RUN/registry/LocalMachine/software/lorrotia/pullapps"
cat > "$RUN/registry/LocalMachine/software/lorrotia/pullapps/values.xml" <<XML
<values>
<value name="UseAD" type="int">0</value>
<value name="AutoApply" type="int">1</value>
<value name="TimerValue" type="int">60</value>
<value name="EventLogLevel" type="int">5</value>
<value name="URI_AppV" type="string">$URI</value>
<value name="URI_Msix" type="string">$URI</value>
</values>
XML
export MONO_REGISTRY_PATH=$RUN/registry MONO_EVENTLOG_TYPE=local:$RUN/eventlog PULLAPPS_CLIENT_STATE=$RUN/client
if [ "$(uname -m)" = x86_64 ]; then export PROCESSOR_ARCHITECTURE=AMD64; fi
mono stubs/share/bin/Debug/net48/ShareServer.exe "$SHARE" "$PORT" > "$RUN/share.log" 2>&1 &
echo $! > "$RUN/share.pid"
rm -f "$RUN/service.pid"
mono-service -l:"$RUN/service.pid" -d:"$BIN" -m:PullApps "$BIN/AppV_SelfService.exe"
echo "PullApps service started; share $SHARE on $URI; event log in $RUN/eventlog/LorroTia-PullApps; client state in $RUN/client/ClientState.xml"
