using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>
    /// Signs X.509 requests with an RSA (PKCS#1), ECDSA or DSA key and SHA-1/256/384/512; .NET's
    /// own generators have no DSA and no SHA-1.
    /// </summary>
    public class SignatureGenerator : X509SignatureGenerator
    {
        private readonly AsymmetricAlgorithm key;

        public SignatureGenerator(AsymmetricAlgorithm key) { this.key = key; }

        protected override PublicKey BuildPublicKey() => new PublicKey(key);

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hash)
        {
            int i = Array.IndexOf(new[] { "SHA1", "SHA256", "SHA384", "SHA512" }, hash.Name);
            if (i < 0)
                throw new ArgumentOutOfRangeException(nameof(hash), hash.Name, "Unsupported hash");
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(key switch
                {
                    RSA => "1.2.840.113549.1.1." + new[] { 5, 11, 12, 13 }[i],
                    ECDsa => i == 0 ? "1.2.840.10045.4.1" : "1.2.840.10045.4.3." + (i + 1),
                    _ => i == 0 ? "1.2.840.10040.4.3" : "2.16.840.1.101.3.4.3." + (i + 1),
                });
                if (key is RSA)
                    w.WriteNull();
            }
            return w.Encode();
        }

        public override byte[] SignData(byte[] data, HashAlgorithmName hash) => key switch
        {
            RSA r => r.SignData(data, hash, RSASignaturePadding.Pkcs1),
            ECDsa e => e.SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence),
            _ => ((DSA)key).SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence),
        };
    }
}
