#!/usr/bin/env bash
# Stand-in setup for the launcher's HTTPS hosts (the download CDN and the sign-in service), run as
# root; safe to run twice. It points the host names below at 127.0.0.1 in /etc/hosts, makes a
# local CA and a server certificate for those names with openssl in a state folder outside the
# repository, and trusts the CA system-wide with update-ca-certificates, whose hook from Debian's
# ca-certificates-mono syncs it into Mono's store. stubs/server.py then serves with
# $STATE/server.crt and $STATE/server.key.
set -euo pipefail
STATE=/var/lib/chronicle-stubs
HOSTS="download.chronicle.example portal.example auth-gateway.example auth-fallback.example"
[ "$(id -u)" = 0 ] || { echo "stubs/setup.sh: run as root" >&2; exit 1; }

for host in $HOSTS; do
    awk -v h="$host" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == h) found = 1 } END { exit !found }' /etc/hosts \
        || echo "127.0.0.1 $host" >> /etc/hosts
done

mkdir -p "$STATE"
chmod 700 "$STATE"
cd "$STATE"
if [ ! -f ca.crt ] || [ ! -f ca.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=Chronicle stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f server.crt
fi
# The server certificate is made again when it is missing or was made for another list of names.
if [ ! -f server.crt ] || [ ! -f server.key ] || [ "$(cat server.hosts 2>/dev/null)" != "$HOSTS" ]; then
    san=$(printf 'DNS:%s,' $HOSTS)
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
        "${san%,}" > server.ext
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr \
        -subj "/CN=download.chronicle.example" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.crt -CAkey ca.key \
        -set_serial "0x$(openssl rand -hex 8)" -extfile server.ext -out server.crt 2>/dev/null
    echo "$HOSTS" > server.hosts
    rm -f server.csr
fi
chmod 600 ca.key server.key

# update-ca-certificates runs the ca-certificates-mono hook (cert-sync) when the CA is new.
command -v cert-sync >/dev/null || { echo "stubs/setup.sh: install Debian's ca-certificates-mono first" >&2; exit 1; }
if ! cmp -s ca.crt /usr/local/share/ca-certificates/chronicle-stubs-ca.crt; then
    cp ca.crt /usr/local/share/ca-certificates/chronicle-stubs-ca.crt
    update-ca-certificates
fi
