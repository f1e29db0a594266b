#!/usr/bin/env bash
# Builds torreRio and its stand-ins, starts the stand-ins (SQL Server on 127.0.0.1:1433, the bank's
# API on localhost:8085, mail on localhost:8025), then runs the service in the foreground under
# mono-service. Ctrl-C stops the service (it logs STOP) and the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
for project in src stubs/SqlServerStandIn stubs/BankApiStandIn; do
    dotnet build "$project" -v quiet -nologo
done
[ -f data/mail-tls/localhost.crt ] || bash stubs/mail/setup-tls.sh

trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe --port 1433 --data data --schema db &
mono stubs/BankApiStandIn/bin/Debug/net48/BankApiStandIn.exe --port 8085 &
/usr/bin/python3 stubs/mail/smtp_standin.py --port 8025 --maildir data/maildir &
sleep 2

# mono-service.exe beside torreRio.exe, so that the log's text-file fallback
# (TrsfExec_Logs/yyyy/MM/dd/dd.txt beside the executable) lands in torreRio's folder.
cd src/bin/Debug/net48
cp /usr/lib/mono/4.5/mono-service.exe .
mono mono-service.exe -l:"$root/data/torreRio.lock" torreRio.exe
