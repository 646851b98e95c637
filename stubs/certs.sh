#!/usr/bin/env bash
# Stand-in for Windows' trust in TLS and code signing: makes a test CA, a server certificate for
# localhost, a code-signing certificate for "CN=Northwind Tools, O=Northwind Tools, C=US" and the
# CA's CRL in folder $1, and trusts the CA and its CRL in mono's user stores under $XDG_CONFIG_HOME.
set -e
mkdir -p "$1" && cd "$1"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Security Test CA" -keyout ca.key -out ca.crt
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" -keyout server.key -out server.crt \
  -CA ca.crt -CAkey ca.key -addext subjectAltName=DNS:localhost -addext basicConstraints=CA:FALSE
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Northwind Tools/O=Northwind Tools/C=US" -keyout sign.key -out sign.crt \
  -CA ca.crt -CAkey ca.key -addext extendedKeyUsage=codeSigning -addext basicConstraints=CA:FALSE
touch index.txt
printf '[ca]\ndefault_ca=ca\n[ca]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=30\ncrl_extensions=crl\n[crl]\nauthorityKeyIdentifier=keyid:always\n' > ca.cnf
openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.crt | openssl crl -outform DER -out ca.crl
cert-sync --user ca.crt
certmgr -add -crl CA ca.crl
