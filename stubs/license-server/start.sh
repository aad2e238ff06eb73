#!/usr/bin/env bash
# Starts the stand-in for the CheckPrinter Pro licensing API (server.py), which can't be had. It
# always refuses. Makes a self-signed certificate for localhost / 127.0.0.1 (kept and reused in
# $STATE_DIR), makes Mono trust it (cert-sync --user), prints a verification key for building the
# App, then serves HTTPS on 127.0.0.1:PORT until stopped.
# Usage: stubs/license-server/start.sh [PORT]   (default 8443)
set -euo pipefail
port="${1:-8443}"
here="$(cd "$(dirname "$0")" && pwd)"
state="${STATE_DIR:-${XDG_CACHE_HOME:-$HOME/.cache}/checkprinterpro-license-standin}"
mkdir -p "$state"
if [[ ! -s "$state/cert.pem" || ! -s "$state/key.pem" ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
  chmod 600 "$state/key.pem"
fi
cert-sync --quiet --user "$state/cert.pem" >/dev/null

# A P-256 public key whose private half exists only inside this pipe and is kept nowhere, so no
# document can ever be signed for it: the App built with it verifies nothing as valid.
public_key="$(openssl ecparam -name prime256v1 -genkey -noout | openssl ec -pubout -outform DER 2>/dev/null | base64 -w0)"
echo "LicenseApiBaseUrl=https://localhost:$port/"
echo "LicenseVerificationKeyId=local-standin"
echo "LicenseVerificationPublicKey=$public_key"
exec python3 "$here/server.py" "$port" "$state/cert.pem" "$state/key.pem"
