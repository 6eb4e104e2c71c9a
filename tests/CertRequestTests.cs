/*
 * Builds signing requests with New-ZPkiCertRequest and checks each in two ways: .NET
 * CertificateRequest parses the PEM for subject and key size, and the openssl command checks the
 * self-signature and prints algorithms and SANs. Pem runs one call and takes its single Pem
 * output, so any extra output fails the test. The last test checks that an unknown SAN type and a
 * wrong ECC size are rejected.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using System.Security.Cryptography.X509Certificates;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    public class CertRequestTests
    {
        /// <summary>openssl's text of a PEM request, with its self-signature check.</summary>
        static string Openssl(string pem)
        {
            // Stdin is closed after writing so openssl sees the end of the request; stdout and
            // stderr are joined so a search finds text from either stream.
            var p = Process.Start(new ProcessStartInfo("openssl", "req -text -noout -verify")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            p.StandardInput.Write(pem);
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        static string Pem(string args) => (string)Ps.Run("(New-ZPkiCertRequest " + args + ").Pem").Out.Single().BaseObject;

        [Fact]
        public void EccRequestCarriesSubjectKeyHashAndSans()
        {
            // ECC 384 with SHA384 must show curve P-384 and ecdsa-with-SHA384; only the UPN's
            // value is searched, not how openssl labels it.
            string pem = Pem("-Subject 'CN=app.corp.example' -KeyAlg ECC -KeySize 384 -Hash SHA384 -SANs 'DNS:app.corp.example','UPN:app@corp.example'");
            var req = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA384);
            Assert.Equal("CN=app.corp.example", req.SubjectName.Name);
            Assert.Equal(384, req.PublicKey.GetECDsaPublicKey().KeySize);
            string t = Openssl(pem);
            foreach (var s in new[] { "verify OK", "P-384", "ecdsa-with-SHA384", "DNS:app.corp.example", "app@corp.example" })
                Assert.Contains(s, t);
        }

        [Fact]
        public void RsaAndDsaRequestsVerify()
        {
            // RSA key size is read back through .NET; the DSA request is checked only through the
            // openssl text, where an IP SAN prints as IP Address.
            var rsa = CertificateRequest.LoadSigningRequestPem(Pem("-Subject 'CN=r' -KeySize 3072"), HashAlgorithmName.SHA256);
            Assert.Equal(3072, rsa.PublicKey.GetRSAPublicKey().KeySize);
            string t = Openssl(Pem("-Subject 'CN=d' -KeyAlg DSA -KeySize 2048 -SANs 'IP:10.0.0.1'"));
            foreach (var s in new[] { "verify OK", "dsaEncryption", "(2048 bit)", "dsa_with_SHA256", "IP Address:10.0.0.1" })
                Assert.Contains(s, t);
        }

        [Fact]
        public void BadSanOrCurveSizeIsArgumentError()
        {
            // Both bad calls must give no output, and each must add its own error.
            var r = Ps.Run("New-ZPkiCertRequest -SANs 'FOO:x'; New-ZPkiCertRequest -KeyAlg ECC -KeySize 2048");
            Assert.Empty(r.Out);
            Assert.Contains(r.Errors, e => e.Contains("Invalid SAN [FOO:x]"));
            Assert.Contains(r.Errors, e => e.Contains("ECC KeySize must be 256, 384 or 521"));
        }
    }
}
