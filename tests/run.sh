#!/usr/bin/env bash
# Builds and runs all tests. Starts the local servers that the cloud tests use on free ports of
# this machine, and stops them by process id when the tests end.
set -euo pipefail
cd "$(dirname "$0")"
servers=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$servers"' EXIT
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
wait_port() { for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.2; done; echo "server on port $1 did not start" >&2; exit 1; }

npm install --prefix "$servers" --no-save --no-audit --no-fund --silent ftp-srv@4.6.3 webdav-server@2.6.3
# moto (Python, on the machine) stands in for S3: one server takes any key, the other checks
# signatures against the access key that its first three (unchecked) calls make.
port=$(free_port)
moto_server -H 127.0.0.1 -p "$port" > "$servers/s3.log" 2>&1 & pids+=($!)
wait_port "$port"
export CM_S3_ENDPOINT="http://127.0.0.1:$port"
port=$(free_port)
INITIAL_NO_AUTH_ACTION_COUNT=3 moto_server -H 127.0.0.1 -p "$port" > "$servers/s3auth.log" 2>&1 & pids+=($!)
wait_port "$port"
export CM_S3_AUTH_ENDPOINT="http://127.0.0.1:$port"
iam() { AWS_ACCESS_KEY_ID=x AWS_SECRET_ACCESS_KEY=x aws --region us-east-1 --endpoint-url "$CM_S3_AUTH_ENDPOINT" iam "$@" --user-name cm; }
iam create-user > /dev/null
iam put-user-policy --policy-name s3 \
    --policy-document '{"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":"s3:*","Resource":"*"}]}'
read -r CM_S3_KEY CM_S3_SECRET < <(iam create-access-key --query 'AccessKey.[AccessKeyId,SecretAccessKey]' --output text)
export CM_S3_KEY CM_S3_SECRET

port=$(free_port)
export CM_GDRIVE_TOKEN="token-$RANDOM$RANDOM"
node ../stubs/gdrive/server.js "$port" "$CM_GDRIVE_TOKEN" & pids+=($!)
wait_port "$port"
export CM_GDRIVE_URI="http://127.0.0.1:$port/"

port=$(free_port)
pasv=$(( 40000 + RANDOM % 20000 ))
export CM_FTP_PORT=$port CM_FTP_PASSWORD="pw-$RANDOM"
mkdir "$servers/ftp"
"$servers/node_modules/.bin/ftp-srv" "ftp://127.0.0.1:$port" --username cm --password "$CM_FTP_PASSWORD" \
    --root "$servers/ftp" --pasv-url 127.0.0.1 --pasv-min $pasv --pasv-max $(( pasv + 50 )) > "$servers/ftp.log" & pids+=($!)
wait_port "$port"

port=$(free_port)
export CM_WEBDAV_URL="http://127.0.0.1:$port/" CM_WEBDAV_PASSWORD="pw-$RANDOM"
mkdir "$servers/dav"
node webdav.js "$servers/node_modules" "$port" "$servers/dav" "$CM_WEBDAV_PASSWORD" & pids+=($!)
wait_port "$port"

port=$(free_port)
mkdir "$servers/graph"
node ../stubs/graph/server.js "$port" "$servers/graph" & pids+=($!)
wait_port "$port"
export CM_GRAPH_URI="http://127.0.0.1:$port/v1.0"

# Everything builds, the WPF program and the examples too; the activator stand-in is native.
dotnet build ../CloudMounter.sln -v q -nologo
gcc -shared -fPIC -Wall -o "$servers/libactivator.so" ../stubs/activator/activator.c
dotnet test CloudMounter.Tests.csproj "$@"

# The shell extension is built for .NET Framework and tested under Mono, in Xvfb.
dotnet build shell/CloudMounter.ShellExtension.Tests.csproj -o "$servers/shell" -v q -nologo
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$servers/shell/CloudMounter.ShellExtension.Tests.dll" -noappdomain
