#!/usr/bin/env bash
# Installs what the tests need, starts Azurite (the stand-in for Azure Blob storage) on port
# 10000 with a fresh data folder, builds and runs the tests, then stops Azurite again.
set -eu
cd "$(dirname "$0")"
npm ci --no-audit --no-fund
data=$(mktemp -d)
set -m
npx azurite-blob --silent --skipApiVersionCheck --disableTelemetry --location "$data" &
azurite=$!
set +m
for i in $(seq 60); do (exec 3<>/dev/tcp/localhost/10000) 2>/dev/null && break; sleep 0.5; done
status=0
dotnet test tests/BlobDrop.Tests || status=$?
kill -- -$azurite || true
while kill -0 -- -$azurite 2>/dev/null; do sleep 0.2; done
rm -rf "$data"
exit $status
