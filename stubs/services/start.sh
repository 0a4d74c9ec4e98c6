#!/bin/sh
# Starts the stand-in for the online services (TMDb v3, TheTVDB v4, TVmaze, Azure AI Vision read):
# server.py, serving HTTPS on 127.0.0.1:443 under the services' real host names.
# Run as root. Idempotent: a second run finds the server answering and returns at once.
#   1. makes a local CA and a certificate for the host names (openssl), once;
#   2. trusts the CA (/usr/local/share/ca-certificates + update-ca-certificates);
#   3. maps the host names to 127.0.0.1 in /etc/hosts;
#   4. starts server.py in the background and waits until it answers.
# Azure's endpoint is a setting: point it at https://standin.cognitiveservices.azure.com/
set -eu
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${DVDTAMER_STANDIN_DIR:-/var/tmp/dvdtamer-standin}
HOSTS="api.themoviedb.org api4.thetvdb.com api.tvmaze.com standin.cognitiveservices.azure.com"
mkdir -p "$STATE"

answers() { curl -s -o /dev/null --max-time 2 "https://api.tvmaze.com/search/shows?q=test"; }

if [ ! -f "$STATE/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DVD Tamer stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$STATE/ca.key" -out "$STATE/ca.crt" 2>/dev/null
    SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)
    openssl req -newkey rsa:2048 -nodes -subj "/CN=api.tvmaze.com" \
        -keyout "$STATE/server.key" -out "$STATE/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
        "${SAN%,}" > "$STATE/server.ext"
    openssl x509 -req -in "$STATE/server.csr" -CA "$STATE/ca.crt" -CAkey "$STATE/ca.key" -CAcreateserial \
        -days 3650 -extfile "$STATE/server.ext" -out "$STATE/server.crt" 2>/dev/null
fi
if ! cmp -s "$STATE/ca.crt" /usr/local/share/ca-certificates/dvdtamer-standin.crt; then
    cp "$STATE/ca.crt" /usr/local/share/ca-certificates/dvdtamer-standin.crt
    update-ca-certificates >/dev/null 2>&1
fi
for h in $HOSTS; do
    grep -q "^127\.0\.0\.1[[:space:]]\+$h\([[:space:]]\|\$\)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

if answers; then exit 0; fi
nohup python3 "$HERE/server.py" "$STATE/server.crt" "$STATE/server.key" 127.0.0.1 443 \
    >> "$STATE/server.log" 2>&1 &
i=0
until answers; do
    i=$((i + 1))
    if [ "$i" -ge 50 ]; then echo "stand-in server did not answer; see $STATE/server.log" >&2; exit 1; fi
    sleep 0.2
done
