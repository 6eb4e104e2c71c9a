#!/usr/bin/env bash
# Stand-in for an AD domain controller: a Samba AD DC (corp.example, dc1) on loopback, provisioned
# and seeded once into run/; makes this machine a member (hosts, resolver, krb5.conf, ticket).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
source "$here/../env.sh"
run=$here/run pass='Corp-Stand-in-1'
mkdir -p "$run"
[ -f "$run/resolv.conf" ] || cp /etc/resolv.conf "$run/resolv.conf"
if [ ! -f "$run/etc/smb.conf" ]; then
    fwd=$(awk '$1=="nameserver" && $2!="127.0.0.1" {print $2; exit}' "$run/resolv.conf")
    samba-tool domain provision --targetdir="$run" --realm=CORP.EXAMPLE --domain=CORP \
        --host-name=dc1 --server-role=dc --dns-backend=SAMBA_INTERNAL --adminpass="$pass" \
        --host-ip=127.0.0.1 --option="interfaces=lo" --option="bind interfaces only=yes" --option="pid directory=$run" \
        --option="log file=$run/samba.log" \
        ${fwd:+--option="dns forwarder=$fwd"} >"$run/provision.log" 2>&1
fi
grep -q ' dc1.corp.example ' /etc/hosts || echo '127.0.0.1 dc1.corp.example dc1 corp.example' >>/etc/hosts
{ printf 'search corp.example\nnameserver 127.0.0.1\n'
  grep -v -e '^search' -e '^nameserver 127.0.0.1$' "$run/resolv.conf"; } >"$run/resolv.new"
cat "$run/resolv.new" >/etc/resolv.conf
printf '[libdefaults]\ndefault_realm = CORP.EXAMPLE\ndns_lookup_kdc = false\nrdns = false
[realms]\nCORP.EXAMPLE = {\nkdc = 127.0.0.1\n}\n' >"$KRB5_CONFIG"
pid=$(cat "$run/samba.pid" 2>/dev/null || true)
ps -o stat= -p "${pid:-0}" 2>/dev/null | grep -qv Z || samba -s "$run/etc/smb.conf"
for i in $(seq 60); do
    ldapsearch -x -LLL -H ldap://127.0.0.1 -s base -b '' defaultNamingContext >/dev/null 2>&1 &&
        echo "$pass" | kinit Administrator@CORP.EXAMPLE >/dev/null 2>&1 && break
    [ "$i" = 60 ] && { echo "Samba DC did not answer: see $run/*.log" >&2; exit 1; }
    sleep 1
done
if [ ! -f "$run/seeded" ]; then
    mkdir -p "$run/ca" && cd "$run/ca"
    openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out ca.pem -days 3650 \
        -subj '/DC=example/DC=corp/CN=Corp Issuing CA' 2>/dev/null
    printf 'R\t301231000000Z\t%s\t%s\tunknown\t/CN=x\n' 260101000000Z 1A2B3C4D 260201000000Z,keyCompromise 5E6F7081 >index.txt
    echo 01 >crlnumber
    printf '[ca]\ndefault_ca=c\n[c]\ndatabase=index.txt\ncrlnumber=crlnumber\ndefault_md=sha256\ndefault_crl_days=3650\n' >ca.cnf
    openssl ca -config ca.cnf -gencrl -keyfile key.pem -cert ca.pem -out crl.pem 2>/dev/null
    openssl x509 -in ca.pem -outform DER -out ca.der && openssl crl -in crl.pem -outform DER -out crl.der
    sid=$(awk '/DOMAIN SID:/ {print $NF}' "$run/provision.log")
    /usr/bin/python3 "$here/seed.py" "$run" "$sid" | ldapmodify -a -Q -Y GSSAPI -H ldap://dc1.corp.example >/dev/null
    touch "$run/seeded"
fi
