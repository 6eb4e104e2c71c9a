/*
 * Builds signatures for X509 requests from one key. GetSignatureAlgorithmIdentifier turns the
 * hash's position in a fixed list into an OID for the key's type and DER-encodes the
 * AlgorithmIdentifier. SignData signs with the padding or format that those OIDs imply. Any key
 * that is not RSA or ECDsa is handled as DSA.
 */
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

        public SignatureGenerator(AsymmetricAlgorithm key)
        {
            this.key = key;
        }

        protected override PublicKey BuildPublicKey() => new PublicKey(key);

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hash)
        {
            // The index selects from each OID table below, e.g. SHA384 gives i = 2; names must
            // match exactly.
            int i = Array.IndexOf(new[] { "SHA1", "SHA256", "SHA384", "SHA512" }, hash.Name);
            if (i < 0)
                throw new ArgumentOutOfRangeException(nameof(hash), hash.Name, "Unsupported hash");
            string oid;
            // For example, RSA with SHA384 gives 1.2.840.113549.1.1.12, ECDSA with SHA512 gives
            // 1.2.840.10045.4.3.4, and DSA with SHA256 gives 2.16.840.1.101.3.4.3.2.
            if (key is RSA)
            {
                // sha1WithRSAEncryption (5), sha256WithRSAEncryption (11), sha384... (12), sha512... (13)
                oid = "1.2.840.113549.1.1." + new[] { 5, 11, 12, 13 }[i];
            }
            else if (key is ECDsa)
            {
                // ecdsa-with-SHA1 has its own arc; ecdsa-with-SHA256/384/512 end in 2, 3, 4.
                if (i == 0)
                    oid = "1.2.840.10045.4.1";
                else
                    oid = "1.2.840.10045.4.3." + (i + 1);
            }
            else
            {
                // dsa-with-sha1 has its own arc; dsa-with-sha256/384/512 end in 2, 3, 4.
                if (i == 0)
                    oid = "1.2.840.10040.4.3";
                else
                    oid = "2.16.840.1.101.3.4.3." + (i + 1);
            }
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(oid);
                // RSA identifiers carry explicit NULL parameters, while the ECDSA and DSA ones
                // have none.
                if (key is RSA)
                    w.WriteNull();
            }
            return w.Encode();
        }

        public override byte[] SignData(byte[] data, HashAlgorithmName hash)
        {
            // PKCS#1 v1.5 padding, matching the RSA OIDs above.
            if (key is RSA rsa)
                return rsa.SignData(data, hash, RSASignaturePadding.Pkcs1);
            // A DER SEQUENCE of r and s, as X.509 signatures expect, rather than IEEE P1363
            // concatenation.
            if (key is ECDsa ecdsa)
                return ecdsa.SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence);
            return ((DSA)key).SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
