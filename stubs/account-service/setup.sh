#!/usr/bin/env bash
# Sets up the account service stand-in (server.py), as root; running it again changes nothing:
# account.service.example points at 127.0.0.1, and Mono trusts a certificate made for that name.
set -euo pipefail
name=account.service.example
folder=/etc/ssl/account-service-stub

grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts

if [ ! -f "$folder/cert.pem" ]; then
    mkdir -p "$folder"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$name" \
        -addext "subjectAltName=DNS:$name" -keyout "$folder/key.pem" -out "$folder/cert.pem"
fi
cert-sync --user "$folder/cert.pem"
