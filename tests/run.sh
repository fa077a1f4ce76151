#!/usr/bin/env bash
# Builds and runs the tests against real hosts on 127.0.0.1 only: sshd (port 2222), pebble, the ACME
# test server (14000), dnsmasq (53) and openssl s_server (8443), all from Debian's packages. Every
# host stops again by its pid when the tests end.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
for tool in sshd:openssh-server rsync:rsync dehydrated:dehydrated pebble:pebble dnsmasq:dnsmasq-base curl:curl openssl:openssl; do
    PATH="$PATH:/usr/sbin" command -v "${tool%%:*}" >/dev/null || missing+=("${tool#*:}")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

T=$(mktemp -d)
pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    dotnet build-server shutdown >/dev/null 2>&1 || true
    rm -rf "$T"
}
trap cleanup EXIT

# keys, the test CA and a certificate for localhost and tls.test signed by it
ssh-keygen -q -t ed25519 -N '' -f "$T/id_ed25519"
ssh-keygen -q -t ed25519 -N '' -f "$T/host_key"
mkdir -p "$T/.ssh" && cp "$T/id_ed25519" "$T/.ssh/" && cp "$T/id_ed25519.pub" "$T/authorized_keys"
openssl req -x509 -newkey rsa:2048 -nodes -days 60 -subj "/CN=TaskRunner test CA" -keyout "$T/ca.key" -out "$T/ca.pem" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$T/server.key" -out "$T/server.csr" 2>/dev/null
printf 'subjectAltName=DNS:localhost,DNS:tls.test\nextendedKeyUsage=serverAuth\n' > "$T/server.ext"
openssl x509 -req -days 30 -in "$T/server.csr" -CA "$T/ca.pem" -CAkey "$T/ca.key" -CAcreateserial -extfile "$T/server.ext" -out "$T/server.pem" 2>/dev/null

cat > "$T/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $T/host_key
PidFile $T/sshd.pid
AuthorizedKeysFile $T/authorized_keys
StrictModes no
UsePAM no
PermitRootLogin prohibit-password
PasswordAuthentication no
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -D -e -f "$T/sshd_config" 2>"$T/sshd.log" &
pids+=($!)

cat > "$T/pebble.json" <<CONF
{"pebble": {"listenAddress": "127.0.0.1:14000", "managementListenAddress": "127.0.0.1:15000",
  "certificate": "$T/server.pem", "privateKey": "$T/server.key", "httpPort": 5002, "tlsPort": 5001,
  "ocspResponderURL": "", "externalAccountBindingRequired": false}}
CONF
PEBBLE_VA_ALWAYS_VALID=1 PEBBLE_VA_NOSLEEP=1 PEBBLE_WFE_NONCEREJECT=0 pebble -config "$T/pebble.json" >"$T/pebble.log" 2>&1 &
pids+=($!)

/usr/sbin/dnsmasq --keep-in-foreground --no-resolv --no-hosts --user=root --bind-interfaces --listen-address=127.0.0.1 --port=53 \
    --address=/tls.test/127.0.0.1 --address=/other.test/127.0.0.1 --address=/localhost/127.0.0.1 --pid-file="$T/dnsmasq.pid" &
pids+=($!)

openssl s_server -quiet -www -accept 127.0.0.1:8443 -cert "$T/server.pem" -key "$T/server.key" </dev/null >/dev/null 2>&1 &
pids+=($!)

for port in 2222 14000 53 8443; do
    for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
done

# two dehydrated folders (local and over ssh) sharing one account, registered once; the client
# is run from a folder whose name has a space
mkdir -p "$T/bin dir" && cp "$(command -v dehydrated)" "$T/bin dir/"
for kind in local ssh; do
    mkdir -p "$T/acme-$kind/wellknown"
    echo "acme.test" > "$T/acme-$kind/domains.txt"
    cat > "$T/acme-$kind/config" <<CONF
CA="https://localhost:14000/dir"
CURL_OPTS="--cacert $T/ca.pem"
BASEDIR="$T/acme-$kind"
ACCOUNTDIR="$T/accounts"
WELLKNOWN="$T/acme-$kind/wellknown"
CONF
done
dehydrated -f "$T/acme-local/config" --register --accept-terms >/dev/null

dotnet build tests
echo "nameserver 127.0.0.1" > "$T/resolv.conf"
# resolv.conf and the trust store are changed for the test process alone
unshare -m bash -c 'mount --bind "$1/resolv.conf" /etc/resolv.conf && SSL_CERT_FILE="$1/ca.pem" TASKRUNNER_TESTDIR="$1" dotnet test --no-build tests' _ "$T"
