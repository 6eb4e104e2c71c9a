/*
 * Runs the directory cmdlets through Ps.Run as PowerShell scripts against the domain corp.example
 * on dc1.corp.example, and checks output text, errors and warnings. The first test checks that
 * each way of choosing a DC reaches the same domain, and how an unreachable DC or an unknown
 * domain is reported. The later tests cover domain, forest and schema data, user and OID searches,
 * access rules, one-level scope and the published CA config string. The last test reads a CRL from
 * an ldap URI built on the Pks container.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    /// <summary>AD cmdlets against the Samba DC stand-in (run under stubs/with-standins.sh).</summary>
    public class AdTests
    {
        /// <summary>
        /// Distinguished name of the Public Key Services container; CrlFromLdapUri appends it to
        /// CN=CDP entries to form base-scope ldap URIs.
        /// </summary>
        const string Pks = "CN=Public Key Services,CN=Services,CN=Configuration,DC=corp,DC=example";

        [Fact]
        public void RootDseThroughEachTargetAndNoSuchDc()
        {
            // Every way of choosing a target, even a site that does not exist, must reach the same
            // domain with no errors; args goes into the failure message so the failing variant is
            // named.
            foreach (var args in new[] { "", "-UserDomain", "-DomainController dc1.corp.example", "-Domain corp.example",
                "-Domain corp.example -SiteName Default-First-Site-Name -DnsOnly", "-Domain corp.example -SiteName NoSuchSite" })
            {
                var r = Ps.Run($"(Get-ZPkiAdRootDse {args}).defaultNamingContext");
                Assert.True(r.Errors.Count == 0, args + ": " + string.Join("; ", r.Errors));
                Assert.Equal("DC=corp,DC=example", r.Text);
            }
            // A named DC that cannot be reached yields no output and an error naming that host.
            var e = Ps.Run("Get-ZPkiAdRootDse -DomainController nosuch.corp.example");
            Assert.Empty(e.Out);
            Assert.Contains(e.Errors, x => x.Contains("Cannot connect to domain controller nosuch.corp.example"));
            // Each finder cmdlet must report the failed connection as exactly one error that
            // starts with Connection error:.
            foreach (var finder in new[] { "Find-ZPkiAdObject -LdapFilter '(cn=CorpUser)'", "Find-ZPkiAdUser -Name ander", "Find-ZPkiAdOid" })
            {
                e = Ps.Run(finder + " -DomainController nosuch.corp.example");
                Assert.Empty(e.Out);
                Assert.Single(e.Errors);
                Assert.StartsWith("Connection error: Cannot connect to domain controller nosuch.corp.example", e.Errors[0]);
            }
            // An unknown domain fails at the DNS lookup for a domain controller, and the error
            // names the domain.
            e = Ps.Run("Get-ZPkiAdDomain -Domain nosuch.example");
            Assert.Contains(e.Errors, x => x.Contains("No domain controller found in DNS for domain nosuch.example"));
        }

        [Fact]
        public void DomainForestAndSchemaVersions()
        {
            // One script gathers domain, forest and schema, so the outputs come back in a fixed
            // order: DN, forest name, partitions joined by |, AD schema version, and whether the
            // Exchange version is empty.
            var r = Ps.Run("$d = Get-ZPkiAdDomain; $f = Get-ZPkiAdForest; $s = Get-ZPkiAdMsSchema; " +
                "$d.distinguishedName; $f.name; $f.partitions -join '|'; $s.AdSchemaVersion; [string]::IsNullOrEmpty($s.ExchangeSchemaVersion)");
            Assert.Empty(r.Errors);
            var o = r.Out.Select(x => x.ToString()).ToArray();
            Assert.Equal(new[] { "DC=corp,DC=example", "corp.example" }, o.Take(2));
            Assert.Contains("CN=Schema,CN=Configuration,DC=corp,DC=example", o[2].Split('|'));
            // The AD schema version is not pinned, only required to parse as a positive integer;
            // the test expects no Exchange schema version, so index 4 is True.
            Assert.True(int.Parse(o[3]) > 0);
            Assert.Equal("True", o[4]);
            // An ExchDomainDN that is not in distinguished name form is rejected with an error
            // saying so.
            r = Ps.Run("Get-ZPkiAdMsSchema -ExchDomainDN corp");
            Assert.Contains(r.Errors, x => x.Contains("Distinguished Name form"));
        }

        [Fact]
        public void FindUserByPartOfNameMatchesOnlyThatUser()
        {
            // ander is only part of a name, yet exactly one user, alice, must match; [bool] on
            // whenChanged checks that the extra requested property came back non-empty.
            var r = Ps.Run("Find-ZPkiAdUser -Name ander -Properties whenChanged | % { $_.sAMAccountName + '|' + $_.mail + '|' + [bool]$_.whenChanged }");
            Assert.Empty(r.Errors);
            Assert.Equal("alice|alice@corp.example|True", r.Text);
            // The full UPN finds Bob Berg, while the cut-off bob@corp must find nothing, so its
            // count is 0 and the expected text is Bob Berg then 0.
            r = Ps.Run("(Find-ZPkiAdUser -Name bob@corp.example).displayName; (Find-ZPkiAdUser -Name bob@corp).Count");
            Assert.Equal("Bob Berg\n0", r.Text);
        }

        [Fact]
        public void OidTypeFilterAndForestOid()
        {
            var r = Ps.Run("Get-ZPkiAdForestOid");
            // The forest OID must be the fixed prefix 1.3.6.1.4.1.311.21.8 plus exactly six
            // numeric arcs; it is kept to check the issuance policy OIDs below.
            Assert.Matches(@"^1\.3\.6\.1\.4\.1\.311\.21\.8(\.\d+){6}$", r.Text);
            var forest = r.Text;
            r = Ps.Run("Find-ZPkiAdOid -Type IssuancePolicy | % { $_.displayName + '|' + $_.'msPKI-Cert-Template-OID' }");
            // Result order is not fixed, so display names are sorted before comparing; each
            // template OID must extend the forest OID plus a dot, so a bare shared prefix does not
            // pass.
            Assert.Equal(new[] { "Corp High Assurance", "Corp Low Assurance" }, r.Out.Select(x => x.ToString().Split('|')[0]).OrderBy(x => x));
            Assert.All(r.Out, x => Assert.StartsWith(forest + ".", x.ToString().Split('|')[1]));
            r = Ps.Run("(Find-ZPkiAdOid -Type Template -Name Web).displayName");
            Assert.Equal("Corp Web Server", r.Text);
        }

        [Fact]
        public void AccessRulesReferencesAndEnrollmentServices()
        {
            // No SearchBase: the domain search follows the reference into the configuration NC.
            var r = Ps.Run("Find-ZPkiAdObject -LdapFilter '(cn=CorpUser)' -Properties cn,nTSecurityDescriptor | % nTSecurityDescriptor | " +
                "? { $_.ObjectType -eq '0e10c968-78fb-11d2-90d4-00c04f79dc55' } | % { \"$($_.Allow) $($_.Sid) $($_.Rights)\" }");
            Assert.Empty(r.Errors);
            Assert.Matches(@"^True S-1-5-21-\d+-\d+-\d+-513 ExtendedRight$", r.Text);
            // Rules inherited from a parent container must be returned as well, with IsInherited
            // set.
            r = Ps.Run("(Find-ZPkiAdObject -LdapFilter '(cn=Certificate Templates)' -Properties nTSecurityDescriptor).nTSecurityDescriptor | ? IsInherited");
            Assert.NotEmpty(r.Out);
            // One level below the domain: the child naming contexts themselves, not their children.
            r = Ps.Run("Find-ZPkiAdObject -LdapFilter '(|(cn=Configuration)(cn=Partitions))' -SearchScope OneLevel -Properties cn | % cn");
            // CN=Partitions sits under CN=Configuration, so a OneLevel search with both names must
            // return Configuration alone.
            Assert.Equal("Configuration", r.Text);
            // The config string is the host and the CA name joined by a backslash.
            r = Ps.Run("Get-ZPkiAdCasConfigString");
            Assert.Equal(@"dc1.corp.example\Corp Issuing CA", r.Text);
        }

        [Fact]
        public void CrlFromLdapUri()
        {
            // The URI has an empty host, a base scope and an objectClass filter; both revoked
            // serials must come out as uppercase hex in this order.
            var r = Ps.Run($"(Get-ZPkiCrl -Uri 'ldap:///CN=Corp Issuing CA,CN=dc1,CN=CDP,{Pks}?certificateRevocationList?base?objectClass=cRLDistributionPoint').RevokedCertificates | % SerialNumber");
            Assert.Empty(r.Errors);
            Assert.Equal(new[] { "1A2B3C4D", "5E6F7081" }, r.Out.Select(o => o.ToString()));
            // A CDP object that does not exist must surface as an error.
            r = Ps.Run($"Get-ZPkiCrl -Uri 'ldap:///CN=No Such CA,CN=dc1,CN=CDP,{Pks}?certificateRevocationList?base'");
            Assert.NotEmpty(r.Errors);
        }
    }
}
