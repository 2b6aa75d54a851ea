#!/usr/bin/env bash
# Runs the ExplorerHost example twice under Mono: with the tool not running, then with the tool's
# pipe end (PipeEnd, .NET) answering on this machine for drive E:, with the "upload" overlay on.
set -euo pipefail
cd "$(dirname "$0")"
out=$(mktemp -d)
trap 'kill $pid 2>/dev/null || true; rm -rf "$out"' EXIT
pid=
dotnet build ExplorerHost -o "$out/host" -v q -nologo
dotnet build PipeEnd -o "$out/tool" -v q -nologo
echo "== tool not running"
xvfb-run -a mono "$out/host/ExplorerHost.exe" 'E:\Docs\a.txt'
echo "== tool answering"
mkfifo "$out/in"
dotnet "$out/tool/PipeEnd.dll" E upload < "$out/in" & pid=$!
exec 3> "$out/in"
sleep 2
xvfb-run -a mono "$out/host/ExplorerHost.exe" 'E:\Docs\a.txt' tool-mutex
exec 3>&-
wait $pid
