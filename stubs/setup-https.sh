#!/bin/bash
# STAND-IN setup for the outside HTTPS hosts (raw.githubusercontent.com, github.com,
# telemetry.installer-service.example): points them at 127.0.0.1 in /etc/hosts, makes a local CA
# and a server certificate for them with openssl, and trusts that CA for Mono (cert-sync --user).
# Then stubs/https_server.py can serve them. Run as root. Safe to run again (idempotent).
#   STUB_STATE_DIR  where the CA and certificate go (default: <this folder>/.state, git-ignored)
# Files: ca.key ca.crt server.key server.crt in the state folder.
# cert-sync --user writes to $HOME/.config/.mono: run Mono later with the same HOME.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=${STUB_STATE_DIR:-$here/.state}
names="raw.githubusercontent.com github.com telemetry.installer-service.example"
mkdir -p "$state"

# (a) host names -> loopback
line="127.0.0.1 $names"
grep -qxF "$line" /etc/hosts || echo "$line" >> /etc/hosts

# (b) CA and server certificate (kept when present and still valid for a day). Each new CA gets
# its own name: Mono's BTLS store files certificates by subject hash, and cert-sync drops the
# previous CA, so two CAs with one name would leave none trusted.
cd "$state"
if ! openssl x509 -in ca.crt -noout -checkend 86400 >/dev/null 2>&1 || [ ! -s ca.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=LazerMods stub CA $(date +%Y%m%d%H%M%S)-$$" -keyout ca.key -out ca.crt \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f server.crt
fi
if ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 || [ ! -s server.key ] \
   || ! openssl x509 -in server.crt -noout -checkend 86400 >/dev/null 2>&1; then
    san="DNS:localhost"; for n in $names; do san="$san,DNS:$n"; done
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
    openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=raw.githubusercontent.com" \
        -keyout server.key -out server.csr 2>/dev/null
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
        -extfile server.ext -out server.crt 2>/dev/null
    rm -f server.csr server.ext
fi
chmod 600 ca.key server.key

# (c) trust the CA for Mono (user store of $HOME). cert-sync makes the user store hold exactly
# this bundle: the CA of the last setup run is the one trusted.
cert-sync --user "$state/ca.crt" >/dev/null
echo "https stand-in ready: $state/server.crt $state/server.key (CA $state/ca.crt)"
