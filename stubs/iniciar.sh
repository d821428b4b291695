#!/bin/bash
# Stand-in for the update server, with a game folder to update: builds a release (the stand-in game
# at 1.1.0 and one data file) into stubs/servidor/, serves it on 127.0.0.1 with python3's
# http.server, lays out stubs/juego/ (ACTUALIZAR.exe and the stand-in game at 1.0.0) unless it is
# there, and runs the updater in it with the arguments given: stubs/iniciar.sh [--probar]
set -e
cd "$(dirname "$0")"
puerto=${PRILEVIK_PUERTO:-8765}
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

rm -rf servidor && mkdir -p servidor/archivos/datos
dotnet build PRILEVIK -nologo -v q -p:FileVersion=1.1.0 -o "$tmp/1.1.0" >/dev/null
cp "$tmp/1.1.0/PRILEVIK.exe" servidor/archivos/
echo "Mapa del valle, versión 1.1.0" > servidor/archivos/datos/mapa.txt
printf '1.1.0\nNuevo mapa del valle.\nArreglos en el guardado.\n' > servidor/version.txt
(cd servidor/archivos && find . -type f | sed 's|^\./||' | sort | while read -r f; do
    printf '%s\t%s\t%s\n' "$(sha256sum < "$f" | cut -d' ' -f1)" "$(stat -c %s "$f")" "$f"
done) > servidor/archivos.txt

if [ ! -d juego ]; then
    dotnet build ../src -nologo -v q -o "$tmp/src" >/dev/null
    dotnet build PRILEVIK -nologo -v q -p:FileVersion=1.0.0 -o "$tmp/1.0.0" >/dev/null
    mkdir juego
    cp "$tmp/src/ACTUALIZAR.exe" "$tmp/1.0.0/PRILEVIK.exe" juego/
fi

python3 -m http.server --bind 127.0.0.1 "$puerto" --directory servidor >/dev/null 2>&1 &
trap 'kill $!; rm -rf "$tmp"' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null && break; sleep 0.1; done
PRILEVIK_BASE="http://127.0.0.1:$puerto/" mono juego/ACTUALIZAR.exe "$@"
