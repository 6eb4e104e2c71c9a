/*
 * Checks template lookup by name, display name, OID and publishing CA, requests built from a
 * template, and the ordering of risk scores, against templates seeded in the directory these tests
 * run against.
 */
using System.Formats.Asn1;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography;
using Xunit;
using System.Security.Cryptography.X509Certificates;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    /// <summary>Templates seeded on the stand-in DC (run under stubs/with-standins.sh).</summary>
    public class TemplateTests
    {
        [Fact]
        public void ListFindAndPublishedByFilter()
        {
            // Six output lines; the last prefixes 'x' so an empty lookup still yields a line.
            var r = Ps.Run(@"(Get-ZPkiAdTemplate | % Name | Sort-Object) -join ','
                (Get-ZPkiAdTemplate -Name 'Corp Web Server').Name
                (Get-ZPkiAdTemplate -Oid (Get-ZPkiAdTemplate -Name CorpUser).TemplateOid.Value).Name
                (Get-ZPkiAdTemplate -IncludePublishingCAs -Name CorpVulnerable).PublishingCAs -join ','
                (Get-ZPkiAdTemplate -PublishedBy 'Corp Issuing CA' | % Name | Sort-Object) -join ','
                'x' + (Get-ZPkiAdTemplate -PublishedBy 'Corp Issuing CA' -Name CorpAdminOnly).Name");
            Assert.Empty(r.Errors);
            // 'Corp Web Server' resolves to CorpWebServer, so -Name also matches a display name;
            // CorpAdminOnly is not published by that CA, leaving a bare "x".
            Assert.Equal("CorpAdminOnly,CorpUser,CorpVulnerable,CorpWebServer\nCorpWebServer\nCorpUser\nCorp Issuing CA\nCorpUser,CorpVulnerable,CorpWebServer\nx", r.Text);
        }

        [Fact]
        public void RequestWithTemplate()
        {
            // Output 0 is the template OID string, output 1 the request PEM.
            var r = Ps.Run("$t = Get-ZPkiAdTemplate -Name CorpWebServer; $t.TemplateOid.Value; (New-ZPkiCertRequest -Template CorpWebServer -Subject 'CN=web.corp.example').Pem");
            // The unsafe-load option exposes the request's extensions through
            // CertificateExtensions.
            var req = CertificateRequest.LoadSigningRequestPem((string)r.Out[1].BaseObject, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            var ext = req.CertificateExtensions.Single(e => e.Oid.Value == "1.3.6.1.4.1.311.21.7");
            // The extension value must be a DER SEQUENCE whose first element is the template's
            // OID.
            Assert.Equal(r.Out[0].ToString(), new AsnReader(ext.RawData, AsnEncodingRules.DER).ReadSequence().ReadObjectIdentifier());
            // Both errors must appear, so the first failure must not stop the second command.
            r = Ps.Run("New-ZPkiCertRequest -Template CorpWebServer; New-ZPkiCertRequest -Template NoSuch");
            Assert.Contains(r.Errors, e => e.Contains("neither Subject nor SAN given"));
            Assert.Contains(r.Errors, e => e.Contains("Template not found: [NoSuch]"));
            // "4096" means Subject renders empty and the requested 2048 is raised to 4096, with
            // exactly one warning.
            r = Ps.Run("New-ZPkiCertRequest -Template CorpAdminOnly -Subject 'CN=x' -KeySize 2048 -EnforceTemplate | % { '' + $_.Subject + $_.KeySize }");
            Assert.Single(r.Warnings);
            Assert.Equal("4096", r.Text);
        }

        [Fact]
        public void RiskRanksVulnerableAboveAdminOnly()
        {
            var t = Ps.Run("Get-ZPkiAdTemplateRiskScore").Out.ToDictionary(o => o.Properties["Name"].Value.ToString(), o => o);
            Assert.True(Score(t["CorpVulnerable"]) > Score(t["CorpUser"]) && Score(t["CorpUser"]) > Score(t["CorpAdminOnly"]));
            // Findings joins with ';', so these are substring checks across all findings.
            Assert.Contains("Enrollee supplies the subject", Findings(t["CorpVulnerable"]));
            Assert.Contains("Domain Users can enroll", Findings(t["CorpVulnerable"]));
            Assert.Contains("[+1] Published by Corp Issuing CA", Findings(t["CorpVulnerable"]));
            Assert.DoesNotContain("can enroll", Findings(t["CorpAdminOnly"]));
            Assert.DoesNotContain("Published by", Findings(t["CorpAdminOnly"]));
        }

        /// <summary>
        /// Unboxing cast: RiskScore must hold exactly an int or this throws.
        /// </summary>
        private static int Score(PSObject template)
        {
            return (int)template.Properties["RiskScore"].Value;
        }

        private static string Findings(PSObject template)
        {
            return string.Join(";", (System.Collections.Generic.List<string>)template.Properties["RiskFindings"].Value);
        }
    }
}
