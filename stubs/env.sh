# Settings that point the module at the stand-ins in stubs/; sourced by with-standins.sh.
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export PATH="$PATH:$HOME/.dotnet/tools"
# Active Directory (stubs/ad): Kerberos for the Samba DC, and no reverse-DNS canonicalisation.
export KRB5_CONFIG="$stubs_dir/ad/run/krb5.conf"
export KRB5CCNAME="FILE:$stubs_dir/ad/run/krb5cc"
export LDAPSASL_NOCANON=on
export USERDNSDOMAIN=CORP.EXAMPLE
# AD CS (stubs/certadm): the stand-in CA's database folder.
export ZPKI_CERTADM_DB="$stubs_dir/certadm/db"
# Online OID repository (stubs/oid): the stand-in service on loopback.
export ZPKI_OID_REPOSITORY="http://127.0.0.1:8731/"
