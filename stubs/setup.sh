#!/usr/bin/env bash
# Sets up the stand-ins that this machine lacks (run as root; safe to run again): Mono, the
# domain controller (slapd for dc=zallario,dc=test on 127.0.0.1:389), the update servers
# (stubs/update-server.py over https) and the machine state that stubs/bin/wmic and
# stubs/bin/net answer from. State lives in stubs/state/, made afresh on every run.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
state=$stubs/state

if ! type mono mcs csharp slapd ldapsearch openssl cert-sync >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete slapd ldap-utils openssl ca-certificates-mono >/dev/null
fi
grep -q 'zallario.test' /etc/hosts || echo '127.0.0.1 zallario.test agent.updates.example api.updates.example' >> /etc/hosts

pkill -x slapd || true
pkill -f update-server.py || true
while pgrep -x slapd >/dev/null || pgrep -f update-server.py >/dev/null; do sleep 0.2; done
rm -rf "$state"
mkdir -p "$state/ldap" "$state/updates"

# The domain controller, with this host's computer object.
computer=$(csharp -e 'print(Environment.MachineName)')
cat > "$state/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $stubs/zallario.schema
pidfile $state/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
allow update_anon
database mdb
suffix "dc=zallario,dc=test"
directory $state/ldap
access to * by * write
CONF
slapadd -q -f "$state/slapd.conf" <<LDIF
dn: dc=zallario,dc=test
objectClass: dcObject
objectClass: organization
dc: zallario
o: zallario

dn: ou=Computers,dc=zallario,dc=test
objectClass: organizationalUnit
ou: Computers

dn: cn=$computer,ou=Computers,dc=zallario,dc=test
objectClass: computer
cn: $computer
LDIF
slapd -f "$state/slapd.conf" -h ldap://127.0.0.1:389/

# The machine that wmic and net describe.
cat > "$state/machine.json" <<JSON
{
  "domain": "zallario.test",
  "manufacturer": "LENOVO",
  "model": "20L5CTO1WW",
  "serial": "PF1ZAL01",
  "biosVersion": "N24ET63W",
  "supervisorPassword": "",
  "bootOrder": "NVMe0:USBHDD:PXEBOOT",
  "pendingSettings": {},
  "accounts": {"Administrator": ""}
}
JSON
cp "$state/machine.json" "$state/machine.initial.json"

# The update servers, with a certificate from a CA that the system and Mono trust (a new subject
# each time: Mono keeps a trusted CA under its subject and would keep the old one).
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Zallario test CA $(date +%s%N)" -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj '/CN=agent.updates.example' -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial -days 30 \
    -extfile <(echo 'subjectAltName=DNS:agent.updates.example,DNS:api.updates.example') -out "$state/server.crt" 2>/dev/null
cp "$state/ca.crt" /usr/local/share/ca-certificates/zallario-test-ca.crt
update-ca-certificates >/dev/null 2>&1
nohup python3 "$stubs/update-server.py" "$state/updates" "$state/server.crt" "$state/server.key" >"$state/update-server.log" 2>&1 &
