#!/bin/sh
# STAND-IN setup for the enrolment portal / update server stand-in (PortalStandIn.exe): makes its TLS
# certificate for ekyc.vendor.example, makes Mono and the system trust it, and maps ekyc.vendor.example
# to this machine. Run as root (in .ci/run, before the tests); idempotent.
# Files go to $PORTAL_STANDIN_DIR (default /var/tmp/portal-standin), which StandInServer.LoadTlsCertificate
# reads: tls-ca.crt/.key (the TLS root), tls.crt/.key and tls.pfx (password "standin", -legacy for Mono).
set -e
DIR="${PORTAL_STANDIN_DIR:-/var/tmp/portal-standin}"
HOST=ekyc.vendor.example
mkdir -p "$DIR"
chmod 755 "$DIR"
cd "$DIR"

if [ ! -s tls.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
    -subj "/CN=ZenraTro Portal Stand-in TLS Root/O=Portal Stand-in" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout tls-ca.key -out tls-ca.crt
  openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=$HOST/O=Portal Stand-in" \
    -keyout tls.key -out tls.csr
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:%s,DNS:*.vendor.example,DNS:localhost\n' "$HOST" > tls.ext
  openssl x509 -req -in tls.csr -CA tls-ca.crt -CAkey tls-ca.key -CAcreateserial -days 3650 -sha256 \
    -extfile tls.ext -out tls.crt
  openssl pkcs12 -export -legacy -in tls.crt -inkey tls.key -certfile tls-ca.crt \
    -passout pass:standin -out tls.pfx
  rm -f tls.csr tls.ext tls-ca.srl
fi
chmod 644 tls.pfx tls.crt tls-ca.crt

# trust the TLS root: system store, then Mono's (cert-sync)
if ! cmp -s tls-ca.crt /usr/local/share/ca-certificates/portal-standin-tls-root.crt; then
  cp tls-ca.crt /usr/local/share/ca-certificates/portal-standin-tls-root.crt
  update-ca-certificates >/dev/null
fi
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null

# ekyc.vendor.example -> this machine
grep -qE "^[^#]*[[:space:]]$HOST([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $HOST" >> /etc/hosts
echo "portal stand-in TLS ready in $DIR ($HOST -> 127.0.0.1)"
