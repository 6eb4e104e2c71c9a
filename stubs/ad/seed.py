# Writes the LDIF seed of the AD stand-in (start.sh; args: run dir, domain SID): seed.ldif filled
# in, plus users, enterprise OIDs and certificate templates with real security descriptors.
import base64, hashlib, struct, sys
from string import Template
from samba.dcerpc import security
from samba.ndr import ndr_pack

run, sid = sys.argv[1], security.dom_sid(sys.argv[2])
b64 = lambda b: base64.b64encode(b).decode()
md5 = lambda s: hashlib.md5(s.encode()).hexdigest().upper()
arc = lambda s: str(int(md5(s)[:6], 16))
pks = 'CN=Public Key Services,CN=Services,CN=Configuration,DC=corp,DC=example'
forest = '1.3.6.1.4.1.311.21.8.' + '.'.join(arc('f%d' % i) for i in range(6))
ca = b64(open(run + '/ca/ca.der', 'rb').read())
out = [Template(open(sys.argv[0][:-2] + 'ldif').read()).substitute(pks=pks, forest=forest, cacert=ca,
    crl=b64(open(run + '/ca/crl.der', 'rb').read()))] + [f'dn: CN=Corp Issuing CA,CN={c},{pks}\nobjectClass: '
    f'certificationAuthority\ncACertificate:: {ca}\nauthorityRevocationList:: AA==\ncertificateRevocationList:: AA==\n'
    for c in ['Certification Authorities', 'AIA']]
for u in ['Alice Andersson', 'Bob Berg', 'Carol Carlsson']:
    g, sn = u.split()
    out.append(f'dn: CN={u},CN=Users,DC=corp,DC=example\nobjectClass: user\nsAMAccountName: {g.lower()}\n'
               f'givenName: {g}\nsn: {sn}\ndisplayName: {u}\nmail: {g.lower()}@corp.example\nuserPrincipalName: {g.lower()}@corp.example\n')

def oid(name, flags):
    o = f'{forest}.{arc(name)}.{arc(name + ".")}'
    out.append(f'dn: CN={o.split(".")[-1]}.{md5(o)},CN=OID,{pks}\nobjectClass: msPKI-Enterprise-Oid\nflags: {flags}\n'
               f'displayName: {name}\nmsPKI-Cert-Template-OID: {o}\n')
    return o

for name, flags in [('Corp Low Assurance', 2), ('Corp High Assurance', 2), ('Corp Document Signing', 3)]:
    oid(name, flags)
period = lambda days: b64(struct.pack('<q', -days * 864000000000))
full = 'CCDCLCSWRPWPDTLOCRSDRCWDWO'
eku = {'client': '1.3.6.1.5.5.7.3.2', 'email': '1.3.6.1.5.5.7.3.4', 'server': '1.3.6.1.5.5.7.3.1'}
# cn, displayName, flags, name/enrollment/private key flags, key usage and size, EKUs, enrollers
for cn, dname, flags, nameflag, eflag, pflag, ku, size, ekus, who in [
        ('CorpUser', 'Corp User', 0x2023A, -0x5A000000, 0x29, 0x1010010, 0xA0, 2048, 'client email', 'DU'),
        ('CorpWebServer', 'Corp Web Server', 0x20241, 1, 0, 0x1010000, 0xA0, 2048, 'server', 'DC DA'),
        ('CorpVulnerable', 'Corp Vulnerable Client', 0x20240, 1, 0, 0x1010010, 0x80, 2048, 'client', 'DU'),
        ('CorpAdminOnly', 'Corp Admin Only', 0x20220, -0x5A000000, 0x20, 0x1010000, 0x80, 4096, 'client', 'DA EA')]:
    # Certificate-Enrollment, and AutoEnroll where the template auto-enrolls (0x20)
    sddl = f'O:DAG:DAD:PAI(A;;{full};;;DA)(A;;{full};;;EA)(A;;LCRPLORC;;;AU)' + ''.join(
        f'(OA;;CR;0e10c968-78fb-11d2-90d4-00c04f79dc55;;{g})' +
        (f'(OA;;CR;a05b8cc2-17bc-4802-a710-e7c15ab866a2;;{g})' if eflag & 0x20 else '') for g in who.split())
    pol = ''.join(f'pKIExtendedKeyUsage: {eku[e]}\nmsPKI-Certificate-Application-Policy: {eku[e]}\n' for e in ekus.split())
    out.append(f'''dn: CN={cn},CN=Certificate Templates,{pks}
objectClass: pKICertificateTemplate
displayName: {dname}
flags: {flags}
revision: 100
pKIDefaultKeySpec: 1
pKIKeyUsage:: {b64(bytes([ku, 0]))}
pKIMaxIssuingDepth: 0
pKICriticalExtensions: 2.5.29.15
pKIExpirationPeriod:: {period(365)}
pKIOverlapPeriod:: {period(42)}
pKIDefaultCSPs: 1,Microsoft RSA SChannel Cryptographic Provider
{pol}msPKI-RA-Signature: 0
msPKI-Enrollment-Flag: {eflag}
msPKI-Private-Key-Flag: {pflag}
msPKI-Certificate-Name-Flag: {nameflag}
msPKI-Minimal-Key-Size: {size}
msPKI-Template-Schema-Version: 2
msPKI-Template-Minor-Revision: 1
msPKI-Cert-Template-OID: {oid(dname, 1)}
nTSecurityDescriptor:: {b64(ndr_pack(security.descriptor.from_sddl(sddl, sid)))}
''')
print('\n'.join(out))
