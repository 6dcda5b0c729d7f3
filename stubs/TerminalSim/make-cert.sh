#!/usr/bin/env bash
# Stand-in for the terminal management server's certificate, used for trying and testing the
# library: makes a self-signed certificate for 127.0.0.1 / localhost that TerminalSim's HTTPS
# stand-in (HttpsServer.cs) serves, and adds it to this machine's trust stores, so that the
# library's HTTPS requests (HostMSTMS) are checked as usual and pass:
#   Debian's store: /usr/local/share/ca-certificates + update-ca-certificates
#   Mono's store:   cert-sync /etc/ssl/certs/ca-certificates.crt (from mono-complete)
# Writes terminalsim.crt, terminalsim.key and terminalsim.pfx (no password) into the folder
# given as $1, else $TERMINALSIM_CERT_DIR, else ~/.terminalsim. The HTTPS stand-in reads the
# .pfx named by --https-cert or $TERMINALSIM_PFX, else that default folder's.
# Existing files are kept (only the trust stores are brought up to date); --force makes new ones.
# Needs root for the trust stores (uses sudo when not root).
set -euo pipefail
force=0
if [ "${1:-}" = "--force" ]; then force=1; shift; fi
dir=${1:-${TERMINALSIM_CERT_DIR:-$HOME/.terminalsim}}
mkdir -p "$dir"
crt=$dir/terminalsim.crt key=$dir/terminalsim.key pfx=$dir/terminalsim.pfx

if [ $force = 1 ] || [ ! -s "$crt" ] || [ ! -s "$key" ] || [ ! -s "$pfx" ] \
   || ! openssl x509 -in "$crt" -noout -checkend 86400 >/dev/null; then
  openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
    -keyout "$key" -out "$crt" -subj "/CN=127.0.0.1/O=TerminalSim" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  # Mono reads PKCS#12 with the classic SHA1/3DES protection, not OpenSSL 3's AES default.
  openssl pkcs12 -export -in "$crt" -inkey "$key" -out "$pfx" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  chmod 600 "$key" "$pfx"
  echo "made $crt and $pfx"
fi

sudo=
[ "$(id -u)" = 0 ] || sudo=sudo
$sudo install -m 644 "$crt" /usr/local/share/ca-certificates/terminalsim-127.0.0.1.crt
$sudo update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null; then
  $sudo cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
else
  echo "cert-sync not found (Debian mono-complete): Mono will not trust the certificate" >&2
  exit 1
fi
echo "trusted $crt (Debian and Mono stores)"
