#!/bin/sh
# Stand-in for the USB crypto tokens and their vendor PKCS#11 drivers (a Watchdata ProxKey behind
# SignatureP11.dll, a Hypersecu ePass2003 behind eps2003csp11.dll): Debian's SoftHSM2
# (/usr/lib/softhsm/libsofthsm2.so, package softhsm2) with fresh tokens, reached under the vendor
# driver names.
#
# Usage: setup-softhsm.sh DIR
# Makes, in DIR (the token store is wiped first):
#   DIR/softhsm2.conf   tokens in DIR/tokens
#   DIR/drivers/        SignatureP11.dll, eps2003csp11.dll and softhsm2.dll -> libsofthsm2.so
#                       (a name GetFipsVersion's rules do not know)
#   token "ProxKey"     serial WDNX000000001001 (FIPS 140-3 generation by the serial rule)
#   token "Other"       serial ACME000000001002 (no vendor rule matches it)
#   both with user PIN 11111111, SO PIN 12345678
# The agent finds the drivers through the loader path; start it (or the tests) with
#   SOFTHSM2_CONF=DIR/softhsm2.conf LD_LIBRARY_PATH=DIR/drivers
# (LD_LIBRARY_PATH must be set before the process starts; SOFTHSM2_CONF is read when a driver
# is loaded).
set -e
[ -n "$1" ] || { echo "usage: $0 DIR" >&2; exit 2; }
MODULE=/usr/lib/softhsm/libsofthsm2.so
[ -f "$MODULE" ] || { echo "$MODULE missing (apt-get install softhsm2)" >&2; exit 1; }

mkdir -p "$1"
DIR=$(cd "$1" && pwd)
rm -rf "$DIR/tokens"
mkdir -p "$DIR/tokens" "$DIR/drivers"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$DIR" > "$DIR/softhsm2.conf"
for name in SignatureP11.dll eps2003csp11.dll softhsm2.dll; do
    ln -sf "$MODULE" "$DIR/drivers/$name"
done

export SOFTHSM2_CONF="$DIR/softhsm2.conf"
softhsm2-util --init-token --free --label ProxKey --pin 11111111 --so-pin 12345678 >/dev/null
softhsm2-util --init-token --free --label Other --pin 11111111 --so-pin 12345678 >/dev/null
# softhsm2-util picks a random serial; it is kept in the clear in token.object (attribute
# CKA_OS_TOKENSERIAL 0x8000534a, a 16-byte string), so it is set there. SoftHSM makes the slot ID
# from the serial's last 8 hex digits: the two serials give slots 0x1001 and 0x1002, apart from
# the free slot (numbered by the token count, 2).
for f in "$DIR"/tokens/*/token.object; do
    if grep -q ProxKey "$f"; then serial=WDNX000000001001; else serial=ACME000000001002; fi
    perl -0777 -pi -e "s/(\\x80\\x00SJ\\x00{7}\\x03\\x00{7}\\x10).{16}/\${1}$serial/s" "$f"
done
echo "export SOFTHSM2_CONF=$DIR/softhsm2.conf LD_LIBRARY_PATH=$DIR/drivers\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}"
