#!/usr/bin/env bash
# Stand-in for Azure Blob Storage and its sign-in: starts Azurite (HTTPS, --oauth basic) and the
# managed-identity stand-in on loopback, makes the container `files`, then writes WORK/env.sh with
# the exports the tests need.
# --skipApiVersionCheck: Azure.Storage.Blobs 12.30 sends a newer API version than Azurite 3.35 knows.
# Usage: bash stubs/Azurite/start.sh [WORK]   (WORK defaults to .ci/work; stop with stop.sh WORK)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "${1:-.ci/work}"
work=$(cd "${1:-.ci/work}" && pwd)
[ -d "$here/node_modules" ] || (cd "$here" && npm ci --no-audit --no-fund)

if [ ! -f "$work/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 \
        -addext subjectAltName=IP:127.0.0.1 -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
fi
# SSL_CERT_FILE replaces the machine's bundle, so keep that bundle and add the certificate.
cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$work/cert.pem" > "$work/ca.pem"

mkdir -p "$work/azurite"
"$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --oauth basic \
    --cert "$work/cert.pem" --key "$work/key.pem" --disableTelemetry --skipApiVersionCheck --location "$work/azurite" \
    > "$work/azurite.log" 2>&1 &
echo $! > "$work/azurite.pid"

dotnet build "$here/../ManagedIdentity" -o "$work/mi" > "$work/mi-build.log"
dotnet "$work/mi/ManagedIdentity.dll" --port 10090 > "$work/mi.log" 2>&1 &
echo $! > "$work/mi.pid"

for i in $(seq 60); do
    if curl -s -o /dev/null --cacert "$work/cert.pem" https://127.0.0.1:10000/ \
        && curl -s -o /dev/null http://127.0.0.1:10090/msi/token; then
        break
    fi
    [ "$i" = 60 ] && { echo "storage stand-ins did not answer" >&2; exit 1; }
    sleep 1
done

# The storage account's container `files` (ConfigBlobContainerName in the example's settings):
# one PUT with a token from the sign-in stand-in; 201 makes it, 409 says it is already there.
token=$(curl -s -H "X-IDENTITY-HEADER: stand-in" "http://127.0.0.1:10090/msi/token?resource=https://storage.azure.com" \
    | sed -n 's/.*"access_token":"\([^"]*\)".*/\1/p')
status=$(curl -s -o "$work/container.log" -w '%{http_code}' -X PUT --cacert "$work/cert.pem" \
    -H "Authorization: Bearer $token" -H "x-ms-version: 2021-12-02" -H "Content-Length: 0" \
    "https://127.0.0.1:10000/devstoreaccount1/files?restype=container")
case "$status" in 201|409) ;; *) echo "container files was not made ($status)" >&2; cat "$work/container.log" >&2; exit 1 ;; esac

cat > "$work/env.sh" <<ENV
export SSL_CERT_FILE=$work/ca.pem
export IDENTITY_ENDPOINT=http://127.0.0.1:10090/msi/token
export IDENTITY_HEADER=stand-in
export AZURE_STORAGE_ENDPOINT=https://127.0.0.1:10000/devstoreaccount1
ENV
echo "Azurite and the sign-in stand-in are up; source $work/env.sh"
