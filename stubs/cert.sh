#!/usr/bin/env bash
# Hace con openssl una CA de pruebas y el certificado de localhost para el lado HTTPS del
# sustituto de la web, y confía en la CA en el almacén de Mono del usuario (cert-sync --user).
# Uso: stubs/cert.sh CARPETA
set -e
d=${1:?carpeta}
mkdir -p "$d"; cd "$d"
if [ ! -f localhost.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=BelriNor CA de pruebas" \
    -keyout ca.key -out ca.pem >/dev/null 2>&1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr >/dev/null 2>&1
  printf 'subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > ext.cnf
  openssl x509 -req -in localhost.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 \
    -extfile ext.cnf -out localhost.pem >/dev/null 2>&1
fi
cert-sync --quiet --user ca.pem >/dev/null
