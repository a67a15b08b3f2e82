#!/usr/bin/env bash
# Makes this machine ready to run the project, as root, and is safe to run twice: installs the Debian
# packages it needs, makes a test CA and a certificate for *.cytenia.com (in stubs/certs/), points
# the service's names at 127.0.0.1, and starts Xvfb on :99 and the stand-in service (stubs/Server/).
# TokenMinutes in the environment sets the lifetime of the service's tokens.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
certs="$here/certs"

need=""
for package in mono-devel ca-certificates-mono xvfb openssl curl; do
  dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi

mkdir -p "$certs"
if [ ! -f "$certs/site.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Cytenia Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -keyout "$certs/ca.key" -out "$certs/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=*.cytenia.com" -keyout "$certs/site.key" -out "$certs/site.csr"
  printf 'subjectAltName=DNS:*.cytenia.com\nextendedKeyUsage=serverAuth\n' > "$certs/site.ext"
  openssl x509 -req -in "$certs/site.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 825 -extfile "$certs/site.ext" -out "$certs/site.crt"
fi
cp "$certs/ca.crt" /usr/local/share/ca-certificates/cytenia-test-ca.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

workspaces=$(python3 -c 'import json, sys; print(" ".join(w["name"] + ".cytenia.com" for w in json.load(open(sys.argv[1]))["workspaces"]))' "$here/Server/data.json")
for host in api.cytenia.com app.cytenia.com $workspaces; do
  grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

# Without -noreset, Xvfb resets when its last client leaves and refuses one that comes meanwhile.
pgrep -x Xvfb >/dev/null || (nohup Xvfb :99 -screen 0 1280x800x24 -noreset >/dev/null 2>&1 &)

dotnet build "$here/Server" -c Release -nologo -v q
if pkill -f "Release/net10.0/Server.dll"; then sleep 2; fi
cd "$here/Server"
nohup dotnet bin/Release/net10.0/Server.dll --CertFile "$certs/site.crt" --KeyFile "$certs/site.key" > "$certs/server.log" 2>&1 &
for second in $(seq 60); do
  curl -sf https://app.cytenia.com/ >/dev/null && exit 0
  sleep 1
done
cat "$certs/server.log" >&2
exit 1
