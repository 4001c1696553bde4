#!/usr/bin/env bash
# Hace con openssl una CA de pruebas (una sola por usuario, en ~/.local/share/belrinor-ca) y, en la carpeta
# dada, el certificado de localhost que firma, para el lado HTTPS del sustituto de la web; confía en la CA
# en el almacén de Mono del usuario (cert-sync --user).
# Uso: stubs/cert.sh CARPETA
set -e
d=${1:?carpeta}
ca=${XDG_DATA_HOME:-$HOME/.local/share}/belrinor-ca
mkdir -p "$d" "$ca"
if [ ! -f "$ca/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BelriNor CA local de pruebas" \
    -keyout "$ca/ca.key" -out "$ca/ca.pem" >/dev/null 2>&1
fi
cert-sync --quiet --user "$ca/ca.pem" >/dev/null
cd "$d"
if ! openssl verify -CAfile "$ca/ca.pem" localhost.pem >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr >/dev/null 2>&1
  printf 'subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > ext.cnf
  openssl x509 -req -in localhost.csr -CA "$ca/ca.pem" -CAkey "$ca/ca.key" -CAcreateserial -days 825 \
    -extfile ext.cnf -out localhost.pem >/dev/null 2>&1
fi
