#!/usr/bin/env bash
# Arranca BelriNor contra los sustitutos (stand-ins) de stubs/: compila el launcher y el juego de
# prueba, prepara el sitio y el certificado, levanta la web (HTTP 8480, HTTPS 8443), el servicio de
# licencias (8490) y el servidor de protección (8500), copia el launcher a una carpeta de cliente
# vacía y lo abre con Mono. CALREVO=1 activa la protección CalreVo (guard2) en el sitio.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
w=${BELRINOR_DIR:-/tmp/belrinor}
mkdir -p "$w"
dotnet build "$here/src/BelriNor.csproj" -nologo -v q -o "$w/app"
rm -rf "$w/site"; cp -r "$here/stubs/site" "$w/site"; mkdir -p "$w/site/descargas"
mcs -out:"$w/site/client/Main.exe" -r:System.Windows.Forms "$here/stubs/juego/Main.cs"
cp "$w/site/client/Main.exe" "$w/site/descargas/dxwebsetup.exe"
if [ "${CALREVO:-0}" = 1 ]; then
  python3 -c "import json,sys; p=sys.argv[1]; c=json.load(open(p)); c['guard2']=True; json.dump(c,open(p,'w'),ensure_ascii=False,indent=1)" "$w/site/launcher.json"
fi
"$here/stubs/cert.sh" "$w/cert"
python3 "$here/stubs/licencia.py" & p1=$!
python3 "$here/stubs/proteccion.py" & p2=$!
python3 "$here/stubs/web.py" --site "$w/site" --cert "$w/cert/localhost.pem" --key "$w/cert/localhost.key" & p3=$!
trap 'kill $p1 $p2 $p3 2>/dev/null' EXIT
for i in $(seq 100); do   # la web hace el manifiesto al arrancar
  python3 -c "import urllib.request as u; u.urlopen('http://localhost:8480/launcher.json')" 2>/dev/null && break
  sleep 0.3
done
mkdir -p "$w/cliente"
cp "$w/app/BelriNor.exe" "$w/app/BelriNor.exe.config" "$w/cliente/"
cd "$w/cliente"
mono BelriNor.exe
