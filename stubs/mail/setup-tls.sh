#!/usr/bin/env bash
# Part of the mail stand-in: makes its TLS certificate for "localhost", signed by a local CA, and
# has the machine trust that CA (update-ca-certificates; ca-certificates-mono copies it into
# Mono's store). Run as root, once; later runs reuse the files in data/mail-tls.
set -euo pipefail
cd "$(dirname "$0")/../.."
mkdir -p data/mail-tls
cd data/mail-tls
if [ ! -f localhost.crt ]; then
    # A name of its own for each CA: Mono looks the issuer up by name in its store, which keeps old ones.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=torreRio stand-in CA $(openssl rand -hex 4)" -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > ext.cnf
    openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile ext.cnf -out localhost.crt 2>/dev/null
fi
rm -f /usr/local/share/ca-certificates/torrerio-stand-in-ca*.crt
cp ca.crt "/usr/local/share/ca-certificates/torrerio-stand-in-ca-$(openssl x509 -noout -hash -in ca.crt).crt"
update-ca-certificates >/dev/null
