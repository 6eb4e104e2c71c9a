/*
 * Parses a DER-encoded CRL through AsnObject into its issuer, update times, CRL number and revoked
 * entries. The constructor walks the tbsCertList children, finding the first fields by position
 * and the rest by their shape. Both GetCrl overloads only fetch the bytes, over HTTP or through
 * AdDiscovery, and hand them to that constructor.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A parsed CRL.</summary>
    public class Crl
    {
        /// <summary>
        /// A single HttpClient shared by every CRL download and by the online OID lookup.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient();

        /// <summary>Parses a DER CRL.</summary>
        public Crl(byte[] data)
        {
            // This check sits outside the try, so empty input throws ArgumentException rather than
            // FormatException.
            if (data == null || data.Length == 0)
                throw new ArgumentException("No CRL data");
            try
            {
                AsnObject = AsnObject.Decode(data);
                // Children[0] is tbsCertList; the signature algorithm and signature value that
                // follow it are not read.
                var tbs = AsnObject.Children[0].Children;
                // The version INTEGER is optional; when present the other fields follow one later.
                int i = tbs[0].TagNumber == 2 ? 1 : 0;
                // With no version (i = 0), tbs[0] is the signature algorithm, tbs[1] the issuer
                // and tbs[2] thisUpdate; a version shifts each by one.
                Issuer = new X500DistinguishedName(tbs[i + 1].Data).Name;
                ThisUpdate = (DateTime)tbs[i + 2].Value;
                // The optional tail is told apart by shape: a time is nextUpdate, a
                // context-specific node wraps crlExtensions, and anything else is taken as the
                // revokedCertificates sequence.
                foreach (var n in tbs.Skip(i + 3))
                {
                    if (n.Value is DateTime d)
                    {
                        NextUpdate = d;
                    }
                    else if (n.Class == TagClass.ContextSpecific)
                    {
                        // Only the CRL Number extension is read; without it CrlNumber stays null.
                        CrlNumber = (BigInteger?)Ext(n.Children[0], "2.5.29.20")?.Value;
                    }
                    else
                    {
                        foreach (var e in n.Children)
                            RevokedCertificates.Add(ReadRevokedCertificate(e));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any decoding, indexing or cast failure surfaces as FormatException, with the
                // cause kept as the inner exception.
                throw new FormatException("The data is not a CRL: " + ex.Message, ex);
            }
        }

        /// <summary>One entry of the revokedCertificates sequence.</summary>
        static RevokedCertificate ReadRevokedCertificate(AsnObject entry)
        {
            var revoked = new RevokedCertificate();
            // Uppercase hex of the raw INTEGER content, so a leading zero byte stays, e.g. 00 A1
            // gives "00A1".
            revoked.SerialNumber = Convert.ToHexString(entry.Children[0].Content);
            revoked.RevocationDate = (DateTime)entry.Children[1].Value;
            // The entry's extensions are optional; the reasonCode one holds an ENUMERATED.
            var reason = (BigInteger?)Ext(entry.Children.ElementAtOrDefault(2), "2.5.29.21")?.Value;
            if (reason != null)
                revoked.Reason = (X509RevocationReason)(int)reason.Value;
            return revoked;
        }

        /// <summary>The decoded value of extension oid in an Extensions sequence, or null.</summary>
        static AsnObject Ext(AsnObject exts, string oid)
        {
            // Matches on extnID, the first child of each Extension.
            var e = exts?.Children.FirstOrDefault(x => x.Children[0].Value as string == oid);
            // The last child is the extnValue OCTET STRING, which skips the optional critical
            // flag; its content is decoded as a second DER value.
            return e == null ? null : AsnObject.Decode(e.Children[^1].Content);
        }

        public string Issuer { get; }
        public DateTime ThisUpdate { get; }
        public DateTime? NextUpdate { get; }
        public BigInteger? CrlNumber { get; }
        public List<RevokedCertificate> RevokedCertificates { get; } = new List<RevokedCertificate>();
        public AsnObject AsnObject { get; }

        /// <summary>Downloads a CRL over HTTP.</summary>
        public static Crl GetCrl(Uri uri)
        {
            Dbg.log.Debug("Downloading CRL from " + uri);
            // Blocks on the async download; HTTP failures propagate as they are and are not turned
            // into FormatException.
            return new Crl(Http.GetByteArrayAsync(uri).GetAwaiter().GetResult());
        }

        /// <summary>Reads a CRL from the directory an ldap:// URI names.</summary>
        public static Crl GetCrl(Uri uri, PkiManager pm)
        {
            return new Crl(AdDiscovery.ReadLdapUri(uri, pm));
        }
    }

    /// <summary>One revoked certificate in a CRL.</summary>
    public class RevokedCertificate
    {
        public string SerialNumber { get; set; }
        public DateTime RevocationDate { get; set; }
        public X509RevocationReason? Reason { get; set; }
        public override string ToString() => SerialNumber;
    }
}
