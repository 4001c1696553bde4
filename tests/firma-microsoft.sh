#!/usr/bin/env bash
# Para las pruebas: firma (osslsigncode) ENTRADA como "Microsoft Corporation" con la CA de pruebas de
# stubs/cert.sh y deja la CRL de esa CA en el almacén de Mono del usuario, para que la cadena se compruebe.
# Uso: tests/firma-microsoft.sh ENTRADA SALIDA
set -e
ca=${XDG_DATA_HOME:-$HOME/.local/share}/belrinor-ca
trust=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs/Trust
d=$(mktemp -d); trap 'rm -rf "$d"' EXIT; cd "$d"
openssl req -newkey rsa:2048 -nodes -subj "/CN=Microsoft Corporation" -keyout ms.key -out ms.csr >/dev/null 2>&1
printf 'basicConstraints=CA:FALSE\nextendedKeyUsage=codeSigning\n' > ext.cnf
openssl x509 -req -in ms.csr -CA "$ca/ca.pem" -CAkey "$ca/ca.key" -CAcreateserial -days 2 -extfile ext.cnf -out ms.pem >/dev/null 2>&1
printf '[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\ncrlnumber=crlnumber\ndefault_md=sha256\ndefault_crl_days=2\ncrl_extensions=x\n[x]\nauthorityKeyIdentifier=keyid:always\n' > crl.cnf
: > index.txt; echo 01 > crlnumber
openssl ca -config crl.cnf -gencrl -keyfile "$ca/ca.key" -cert "$ca/ca.pem" -out crl.pem >/dev/null 2>&1
mkdir -p "$trust"
openssl crl -in crl.pem -outform DER -out "$trust/belrinor-ca.crl"
osslsigncode sign -certs ms.pem -key ms.key -in "$1" -out "$2" >/dev/null
