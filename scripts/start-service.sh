#!/usr/bin/env bash
# Avvia DUService con mono-service su questa macchina e fa ciò che farebbe l'installer:
# la share nel registro di Mono (HKLM\Software\<RegistryWy>: ShareName, SharePath, SharePathFull,
# tutti su una cartella locale), Version.txt e il .config accanto all'exe (dalla build).
# Prima avvia accanto al servizio il backoffice sostitutivo (stubs/Backoffice) su 127.0.0.1:8090,
# dove puntano gli URL del .config; stop ferma entrambi.
# Uso: scripts/start-service.sh [start|stop]   (cartella di lavoro: $DUS_HOME, predefinita /tmp/dus)
set -euo pipefail
cd "$(dirname "$0")/.."
home=${DUS_HOME:-/tmp/dus}
export MONO_REGISTRY_PATH="$home/registry" MONO_IOMAP=all

if [ "${1:-start}" = stop ]; then
  [ -f "$home/DUService.lock" ] && kill "$(cat "$home/DUService.lock")" 2>/dev/null || true
  [ -f "$home/Backoffice.pid" ] && kill "$(cat "$home/Backoffice.pid")" 2>/dev/null || true
  exit 0
fi

dotnet build 004_DUService/DUService.csproj -nologo -v q -o "$home/bin"
dotnet build stubs/Backoffice/Backoffice.csproj -nologo -v q -o "$home/backoffice"
nohup mono "$home/backoffice/Backoffice.exe" 8090 >"$home/backoffice.log" 2>&1 &
echo $! >"$home/Backoffice.pid"
mkdir -p "$home/share" "$home/registry/LocalMachine/software/melreno/dus"
cat > "$home/registry/LocalMachine/software/melreno/dus/values.xml" <<XML
<values>
<value name="ShareName" type="string">$home/share</value>
<value name="SharePath" type="string">$home/share</value>
<value name="SharePathFull" type="string">$home/share</value>
</values>
XML
mono-service -l:"$home/DUService.lock" -d:"$home/bin" -m:DUService "$home/bin/DUService.exe"
echo "DUService avviato: share $home/share, log sotto CommonApplicationData/Melreno/CommunicationServices/DUS/Service/Log"
echo "Backoffice sostitutivo su http://127.0.0.1:8090/: dati $home/backoffice/backoffice.xml, chiamate ricevute in $home/backoffice/received.log"
