using System;
using pelvilia.cylarex.pkilib.ad;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A parsed CRL.</summary>
    public class Crl
    {
        public Crl(byte[] data) => throw new NotImplementedException();
        public AsnObject AsnObject { get; }
        /// <summary>Downloads a CRL over HTTP.</summary>
        public static Crl GetCrl(Uri uri) => throw new NotImplementedException();
        /// <summary>Reads a CRL from the directory an ldap:// URI names.</summary>
        public static Crl GetCrl(Uri uri, PkiManager pm) { return new Crl(AdDiscovery.ReadLdapUri(uri, pm)); }
    }
}
