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
                KeySize = Math.Max(KeySize, Template.MinimalKeySize);
                if (!Template.NameFlags.HasFlag(TemplateNameFlags.EnrolleeSuppliesSubject))
                    Subject = null;
            }
            Dbg.log.Debug("Generating {0} {1} key in memory (provider [{2}] recorded only)", KeyAlg, KeySize, CryptoProvider);
            var hash = new HashAlgorithmName(Hash.ToUpperInvariant());
            var gen = new SignatureGenerator(KeyAlg.ToUpperInvariant() switch
            {
                "ECC" => ECDsa.Create(KeySize switch
                {
                    256 => ECCurve.NamedCurves.nistP256,
                    384 => ECCurve.NamedCurves.nistP384,
                    521 => ECCurve.NamedCurves.nistP521,
                    _ => throw new UserArgumentException("ECC KeySize must be 256, 384 or 521")
                }),
                "DSA" => DSA.Create(KeySize),
                _ => RSA.Create(KeySize),
            });
            System.Security.Cryptography.X509Certificates.CertificateRequest req;
            var san = new SubjectAlternativeNameBuilder();
            try
            {
                req = new(new X500DistinguishedName(Subject ?? ""), gen.PublicKey, hash);
                foreach (var s in SANs ?? new string[0])
                {
                    int i = s.IndexOf(':');
                    string v = s.Substring(i + 1);
                    switch (i < 0 ? "" : s.Substring(0, i).ToUpperInvariant())
                    {
                        case "DNS": san.AddDnsName(v); break;
                        case "UPN": san.AddUserPrincipalName(v); break;
                        case "EMAIL": san.AddEmailAddress(v); break;
                        case "IP": san.AddIpAddress(IPAddress.Parse(v)); break;
                        case "URI": san.AddUri(new Uri(v)); break;
                        default: throw new UserArgumentException("Invalid SAN [" + s + "]: use DNS:, UPN:, EMAIL:, IP: or URI:");
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                throw new UserArgumentException("Invalid Subject or SAN: " + e.Message);
            }
            if (SANs?.Length > 0)
                req.CertificateExtensions.Add(san.Build());
            if (Template != null)
            {
                var w = new AsnWriter(AsnEncodingRules.DER);
                if (Template.TemplateOid == null)
                    w.WriteCharacterString(UniversalTagNumber.BMPString, Template.Name);
                else
                    using (w.PushSequence())
                    {
                        w.WriteObjectIdentifier(Template.TemplateOid.Value);
                        w.WriteInteger(Template.MajorVersion);
                        w.WriteInteger(Template.MinorVersion);
                    }
                req.CertificateExtensions.Add(new X509Extension(Template.TemplateOid == null ? "1.3.6.1.4.1.311.20.2" : "1.3.6.1.4.1.311.21.7", w.Encode(), false));
            }
            Pem = req.CreateSigningRequestPem(gen);
        }
    }
}
