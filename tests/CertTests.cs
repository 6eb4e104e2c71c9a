/*
 * Makes its own material once per class: a self-signed ECDSA CA carrying an HTTP and an ldap CRL
 * distribution point, and a CRL it signs with number 7 and two revoked serials. Tests write these
 * into temp folders, serve them from a loopback TCP listener, or add the CA to the user's store,
 * then run cmdlets through Ps.Run and compare output, warnings and errors. Ca must be set before
 * CrlDer, since MakeCrl signs with it; static initializers run in textual order, so the field
 * order matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    /// <summary>Certificate, CRL, ASN.1, OID and TLS cmdlets on material made here.</summary>
    public class CertTests
    {
        /// <summary>
        /// The CDP URIs in the order they are written into the CA, which AsnCdpUrisAndOids expects
        /// back.
        /// </summary>
        const string Http = "http://pki.corp.example/ca.crl", Ldap = "ldap:///CN=ZPkiCA,DC=corp,DC=example?certificateRevocationList";
        static readonly X509Certificate2 Ca = MakeCa();
        static readonly byte[] CrlDer = MakeCrl();

        static X509Certificate2 MakeCa()
        {
            // CreateSelfSigned keeps the private key, and CertificateRevocationListBuilder.Build
            // needs an issuer with that key, CA basic constraints and the CrlSign usage added
            // below.
            var req = new CertificateRequest("CN=ZPki Test CA", ECDsa.Create(), HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
            req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { Http, Ldap }));
            // Validity starts a day back, so the CA is already valid on a clock slightly behind.
            return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        }

        static byte[] MakeCrl()
        {
            var b = new CertificateRevocationListBuilder();
            // Serials {10,27,44} and {1,244} are expected as 0A1B2C and 01F4; only the first has a
            // reason, so the second prints an empty one.
            b.AddEntry(new byte[] { 10, 27, 44 }, null, X509RevocationReason.KeyCompromise);
            b.AddEntry(new byte[] { 1, 244 });
            // CRL number 7 is the value the CrlNumber checks expect.
            return b.Build(Ca, 7, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256);
        }

        // A loopback server running handle on each connection; returns its port.
        static int Serve(Func<Stream, Task> handle)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            // The accept loop never ends and serves one client at a time; handler exceptions are
            // swallowed so one failed connection does not stop it.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var c = await tl.AcceptTcpClientAsync();
                    try { await handle(c.GetStream()); } catch { }
                }
            });
            return ((IPEndPoint)tl.LocalEndpoint).Port;
        }

        [Fact]
        public void AsnCdpUrisAndOids()
        {
            var d = Ps.TempDir();
            File.WriteAllText(Path.Combine(d, "ca.pem"), Ca.ExportCertificatePem());
            // Out[0] is the ASN.1 text and Out[1] and Out[2] the CDP URIs; the missing file must
            // add only an error.
            var r = Ps.Run("Get-ZPkiAsn -Path ./ca.pem -AsText; Get-ZPkiCertCdpUris ./ca.pem | % OriginalString; Get-ZPkiAsn ./none.pem", d);
            // The CDP extension OID must print with a friendly name in parentheses.
            Assert.Matches(@"OBJECT IDENTIFIER 2\.5\.29\.31 \(\w.*\)", r.Text);
            Assert.Contains("String ZPki Test CA", r.Text);
            Assert.Equal(new[] { Http, Ldap }, r.Out.Skip(1).Select(o => o.ToString()));
            Assert.Contains(r.Errors, e => e.Contains("File not found"));

            r = Ps.Run("'2.5.29.31', '1.3.6.1.4.1.311.21.7', '1.2.3.4' | % { $o = Get-ZPkiOid $_; $o.Name + '=' + $o.FriendlyName }; " +
                "(Get-ZPkiOid 2.5.29.31 -LookupOnline).FriendlyName; (Get-ZPkiOid 1.3.6.1.4.1.311.21.1 -LookupOnline).FriendlyName");
            Assert.DoesNotContain("2.5.29.31=2.5.29.31", r.Text);
            Assert.Contains("1.3.6.1.4.1.311.21.7=Certificate Template Information", r.Text);
            Assert.Contains("1.2.3.4=1.2.3.4", r.Text);
            Assert.Contains("cRLDistributionPoints", r.Out[3].ToString());
            Assert.Equal("CA Version", r.Out[4].ToString());
            Assert.Contains(r.Warnings, w => w.Contains("404"));
        }

        [Fact]
        public void CrlFromFileBytesAndHttp()
        {
            var d = Ps.TempDir();
            File.WriteAllText(Path.Combine(d, "ca.crl.pem"), PemEncoding.WriteString("X509 CRL", CrlDer));
            File.WriteAllText(Path.Combine(d, "empty.crl"), "");
            File.WriteAllBytes(Path.Combine(d, "ca.crl"), CrlDer);
            // The handler reads the request once, ignores its content, and answers with the DER
            // and Connection: close.
            int port = Serve(async s =>
            {
                await s.ReadAsync(new byte[4096]);
                await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {CrlDer.Length}\r\nConnection: close\r\n\r\n").Concat(CrlDer).ToArray());
            });
            // The second save to a.crl meets an existing file and must only warn; the empty file
            // must give No CRL data; the last call pipes raw bytes.
            var r = Ps.Run("$c = Get-ZPkiCrl -Path ./ca.crl.pem -SaveToFile a.crl; $c.CrlNumber; $c.RevokedCertificates | % { \"$($_.SerialNumber) $($_.Reason)\" }; " +
                $"Get-ZPkiCrl ./ca.crl.pem -SaveToFile a.crl | Out-Null; Get-ZPkiCrl -Uri http://127.0.0.1:{port}/ca.crl -SaveToFile b.crl | Out-Null; " +
                "Get-ZPkiCrl ./empty.crl | Out-Null; (Get-Content ./ca.crl -AsByteStream | Get-ZPkiCrl -SaveToFile c.crl).CrlNumber", d);
            // Expected: CRL number, each serial with its reason, then the piped CRL's number.
            Assert.Equal(new[] { "7", "0A1B2C KeyCompromise", "01F4 ", "7" }, r.Out.Select(o => o.ToString()));
            Assert.Equal(CrlDer, File.ReadAllBytes(Path.Combine(d, "a.crl")));
            Assert.Contains(r.Warnings, w => w.Contains("exists"));
            Assert.Equal(CrlDer, File.ReadAllBytes(Path.Combine(d, "b.crl")));
            Assert.Equal(CrlDer, File.ReadAllBytes(Path.Combine(d, "c.crl")));
            Assert.Contains(r.Errors, e => e.Contains("No CRL data"));
        }

        [Fact]
        public void FindLocalCert()
        {
            // The CA's public certificate goes into CurrentUser My and is removed in finally, even
            // when an assertion fails.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var pub = new X509Certificate2(Ca.RawData);
            store.Add(pub);
            try
            {
                // The subject is searched in mixed case and the thumbprint in lower case, and both
                // must find the CA's thumbprint.
                var r = Ps.Run($"(Find-ZPkiLocalCert 'zpki TEST ca').XCertificate.Thumbprint; (Find-ZPkiLocalCert {Ca.Thumbprint.ToLower()} -GlobalSearch).XCertificate.Thumbprint");
                Assert.Equal(new[] { Ca.Thumbprint, Ca.Thumbprint }, r.Out.Select(o => o.ToString()));
                Assert.Empty(r.Errors);
            }
            finally { store.Remove(pub); }
        }

        [Fact]
        public void TlsConnection()
        {
            // The server presents the self-signed CA, so the first call is expected to fail
            // validation and only -IgnoreValidation gets through.
            int port = Serve(async s => await new SslStream(s).AuthenticateAsServerAsync(Ca));
            var f = Path.Combine(Ps.TempDir(), "server.cer");
            // 5000 zero bytes, more than the certificate's length, so the final check shows that
            // CertFilePath replaces the whole file.
            File.WriteAllBytes(f, new byte[5000]);
            var r = Ps.Run($"Test-ZPkiTlsConnection https://localhost -Port {port}; " +
                $"$o = Test-ZPkiTlsConnection https://localhost -Port {port} -IgnoreValidation -CertFilePath '{f}'; \"$($o.Protocol) $($o.ValidationPassed) $(@($o.ServerCerts)[0].XCertificate.Thumbprint)\"");
            Assert.Contains(r.Errors, e => e.Contains("failed validation"));
            // The protocol must be TLS 1.2 or 1.3, and ValidationPassed stays False under
            // -IgnoreValidation.
            Assert.Matches($"^Tls1[23] False {Ca.Thumbprint}$", r.Text);
            Assert.Equal(Ca.RawData, File.ReadAllBytes(f));
        }
    }
}
