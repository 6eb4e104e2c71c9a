/*
 * Checks that the module imports with its cmdlets and aliases, and runs four simple cmdlets on
 * fixed inputs.
 */
using System.Linq;
using Xunit;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ImportListsAllCmdletsAndAliases()
        {
            var r = Ps.Run("Get-Command -Module pelvilia.cylarex.pkiclient.ps -CommandType Cmdlet | ForEach-Object Name; Get-Alias gzpa, nzpcsr, tzptls | ForEach-Object Name");
            Assert.Empty(r.Errors);
            // Three alias names plus the cmdlet names make 30, so the module must export 27
            // cmdlets when all three aliases resolve.
            Assert.Equal(30, r.Out.Count);
        }

        [Fact]
        public void OidCnFromOidIsLastArcAndMd5()
        {
            var r = Ps.Run("Get-ZPkiOidCnFromOid -Oid 1.3.6.1.4.1.311.21.8.1.2");
            // Expected text is the OID's last arc "2", a dot, then 32 uppercase hexadecimal
            // digits.
            Assert.Equal("2.33AE1BA1B0B759B8BB7A135CC77A8C73", r.Text);
        }

        [Fact]
        public void IsAdminAnswersForThisProcess()
        {
            var r = Ps.Run("Test-ZPkiIsAdmin");
            // Output must be a single boolean matching the test process's own privilege state.
            Assert.Equal(System.Environment.IsPrivilegedProcess, (bool)r.Out.Single().BaseObject);
        }

        [Fact]
        public void CertRequestCarriesSubjectAndRejectsZeroKeySize()
        {
            var r = Ps.Run("(New-ZPkiCertRequest -Subject 'CN=app.corp.example').Subject");
            Assert.Equal("CN=app.corp.example", r.Text);
            r = Ps.Run("New-ZPkiCertRequest -KeySize 0");
            Assert.Contains(r.Errors, e => e.Contains("KeySize must be a positive value"));
        }
    }
}
