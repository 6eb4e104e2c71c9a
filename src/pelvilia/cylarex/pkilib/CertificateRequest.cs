/*
 * Builds a PKCS#10 signing request from settings a caller fills in before calling Generate.
 * Generate first lets an enforced template raise KeySize and clear the subject. CreateKey then
 * makes the key pair, with GetEccCurve mapping an ECC size to a named curve. The request is
 * assembled from the subject, the parsed SAN entries and a template extension, then signed into
 * Pem, so Pem stays null until a Generate call succeeds.
 */
using System;
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib
{
    /// <summary>
    /// A certificate request made by PkiManager.CreateCertificateRequest: the settings, then a
    /// PKCS#10 request signed with a new in-memory key by Generate.
    /// </summary>
    public class CertificateRequest : ICertificateRequest
    {
        public string Subject { get; set; }
        public string KeyAlg { get; set; } = "RSA";
        public int KeySize { get; set; } = 2048;
        public string Hash { get; set; } = "SHA256";
        public string[] SANs { get; set; }
        public ICertTemplate Template { get; set; }
        public bool EnforceTemplate { get; set; }
        /// <summary>Recorded only: key storage providers exist on Windows, the key is made in memory.</summary>
        public string CryptoProvider { get; set; }
        /// <summary>The request in PEM form, once generated.</summary>
        public string Pem { get; private set; }

        /// <summary>Makes the key and the signed request; a bad SAN, subject or curve size throws UserArgumentException.</summary>
        public void Generate()
        {
            if (EnforceTemplate && Template != null)
            {
                // The template can only raise the size: 4096 against a minimum of 2048 stays 4096,
                // while 1024 becomes 2048.
                KeySize = Math.Max(KeySize, Template.MinimalKeySize);
                // Without the enrollee-supplies-subject flag the subject is cleared, so the
                // request below is built with an empty distinguished name.
                if (!Template.NameFlags.HasFlag(TemplateNameFlags.EnrolleeSuppliesSubject))
                    Subject = null;
            }
            Dbg.log.Debug("Generating {0} {1} key in memory (provider [{2}] recorded only)", KeyAlg, KeySize, CryptoProvider);
            // Upper-casing lets a setting such as sha256 match the framework's SHA256 name.
            var hash = new HashAlgorithmName(Hash.ToUpperInvariant());
            // The generator signs with the new private key and supplies its public key; CreateKey
            // can throw UserArgumentException for an unsupported ECC size before the try below is
            // reached.
            var gen = new SignatureGenerator(CreateKey());
            System.Security.Cryptography.X509Certificates.CertificateRequest req;
            var san = new SubjectAlternativeNameBuilder();
            try
            {
                // A null Subject becomes an empty distinguished name; a malformed one throws
                // CryptographicException, which the catch below rewraps as UserArgumentException.
                req = new System.Security.Cryptography.X509Certificates.CertificateRequest(new X500DistinguishedName(Subject ?? ""), gen.PublicKey, hash);
                foreach (var s in SANs ?? new string[0])
                {
                    int i = s.IndexOf(':');
                    string v = s.Substring(i + 1);
                    switch (i < 0 ? "" : s.Substring(0, i).ToUpperInvariant())
                    {
                        case "DNS":
                            san.AddDnsName(v);
                            break;
                        case "UPN":
                            san.AddUserPrincipalName(v);
                            break;
                        case "EMAIL":
                            san.AddEmailAddress(v);
                            break;
                        case "IP":
                            // A bad address makes IPAddress.Parse throw FormatException, and a bad
                            // URI throws UriFormatException, which derives from it, so both reach
                            // the catch below.
                            san.AddIpAddress(IPAddress.Parse(v));
                            break;
                        case "URI":
                            san.AddUri(new Uri(v));
                            break;
                        default:
                            throw new UserArgumentException("Invalid SAN [" + s + "]: use DNS:, UPN:, EMAIL:, IP: or URI:");
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw new UserArgumentException("Invalid Subject or SAN: " + e.Message);
            }
            // The extension is added only when entries were given, so an empty SANs array adds
            // nothing.
            if (SANs != null && SANs.Length > 0)
                req.CertificateExtensions.Add(san.Build());
            if (Template != null)
            {
                var w = new AsnWriter(AsnEncodingRules.DER);
                string extensionOid;
                // Without a template OID the extension names the template by its BMPString-encoded
                // name; otherwise it carries a DER sequence of the OID, the major version and the
                // minor version.
                if (Template.TemplateOid == null)
                {
                    // szOID_ENROLL_CERTTYPE_EXTENSION: the template's name
                    extensionOid = "1.3.6.1.4.1.311.20.2";
                    w.WriteCharacterString(UniversalTagNumber.BMPString, Template.Name);
                }
                else
                {
                    // szOID_CERTIFICATE_TEMPLATE: the template's OID and version
                    extensionOid = "1.3.6.1.4.1.311.21.7";
                    using (w.PushSequence())
                    {
                        w.WriteObjectIdentifier(Template.TemplateOid.Value);
                        w.WriteInteger(Template.MajorVersion);
                        w.WriteInteger(Template.MinorVersion);
                    }
                }
                // The template extension is marked non-critical.
                req.CertificateExtensions.Add(new X509Extension(extensionOid, w.Encode(), false));
            }
            // Signs the request and encodes it as PEM; Pem changes only when every earlier step
            // succeeded.
            Pem = req.CreateSigningRequestPem(gen);
        }

        /// <summary>
        /// Makes a new in-memory key of KeyAlg and KeySize; any KeyAlg other than ECC or DSA makes
        /// an RSA key.
        /// </summary>
        private AsymmetricAlgorithm CreateKey()
        {
            switch (KeyAlg.ToUpperInvariant())
            {
                case "ECC":
                    return ECDsa.Create(GetEccCurve());
                case "DSA":
                    return DSA.Create(KeySize);
                default:
                    return RSA.Create(KeySize);
            }
        }

        /// <summary>The NIST curve of KeySize bits; other sizes throw UserArgumentException.</summary>
        private ECCurve GetEccCurve()
        {
            switch (KeySize)
            {
                case 256:
                    return ECCurve.NamedCurves.nistP256;
                case 384:
                    return ECCurve.NamedCurves.nistP384;
                case 521:
                    return ECCurve.NamedCurves.nistP521;
                default:
                    throw new UserArgumentException("ECC KeySize must be 256, 384 or 521");
            }
        }
    }
}
