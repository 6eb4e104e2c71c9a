/*
 * Runs the CA database and admin cmdlets through Ps.Run against dc1.corp.example\Corp Issuing CA,
 * whose tables are read from ZPKI_CERTADM_DB, and compares output lines with those tables' rows.
 * Each script is prefixed with Cs, which sets $cs and defines ids; Lines runs such a script and
 * fails on any error. The last tests check the warnings given when the CA is found through the
 * directory or on the local machine, and the errors for bad filters, columns, config strings and a
 * missing database.
 */
using System.Linq;
using Xunit;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    /// <summary>The CA cmdlets against the stand-in CA (stubs/certadm) and the AD DC publishing it.</summary>
    public class AdcsTests
    {
        /// <summary>
        /// ids takes the value of the first column of each row, which the expected output shows to
        /// be RequestID even when -Properties leaves it out.
        /// </summary>
        const string Cs = @"$cs = 'dc1.corp.example\Corp Issuing CA'; function ids { process { $_.InnerObject.Columns[0].Value } }
";

        /// <summary>
        /// Asserts no errors before returning, so a failing script is reported by its error message
        /// rather than by a mismatched line.
        /// </summary>
        static string[] Lines(string script)
        {
            var r = Ps.Run(Cs + script);
            Assert.Empty(r.Errors);
            return r.Out.Select(o => o.ToString()).ToArray();
        }

        [Fact]
        public void DbRowListsFiltersColumnsPagesAndTables()
        {
            // Expected lines follow the script: all IDs, default column names, one Disposition
            // filter, two ANDed filters where ID>2 and ID<=4 leave 3,4, a date filter, chosen
            // properties with RequestID and Disposition still included, and Ext IDs repeated once
            // per extension. PageSize 1 and 2 must give the same IDs as no paging; the last line
            // checks an Ext friendly name and that LONG and DATE values arrive as long and
            // datetime.
            Assert.Equal(new[]
            {
                "1,2,3,4,5,6", "RequestID,Request.Disposition,Request.RequesterName,CommonName,NotBefore,NotAfter,SerialNumber",
                "1,2,6", "3,4", "3,6", "RequestID,SerialNumber,NotAfter,Request.Disposition:3,5a0000000319d3bd3c,2025-02-03T09:50:00.0000000Z,21",
                "1,1,2,2,3,6,6", "1,1,2,2,3,6,6", "1,2,3,4,5,6", "X509v3 Key Usage True True",
            }, Lines(@"
(Get-ZPkiDbRow -ConfigString $cs | ids) -join ','
(Get-ZPkiDbRow -ConfigString $cs)[0].InnerObject.Columns.Name -join ','
(Get-ZPkiDbRow -ConfigString $cs -Filters 'Request.Disposition==20' | ids) -join ','
(Get-ZPkiDbRow -ConfigString $cs -Filters 'RequestID>2', 'RequestID<=4' | ids) -join ','
(Get-ZPkiDbRow -ConfigString $cs -Filters 'NotAfter>2025-02-02' | ids) -join ','
$c = (Get-ZPkiDbRow -ConfigString $cs -Properties SerialNumber, NotAfter -Filters 'Request.Disposition==21').InnerObject.Columns
($c.Name -join ',') + ':' + ($c.Value -join ',')
(Get-ZPkiDbRow -ConfigString $cs -Table Ext | ids) -join ','
(Get-ZPkiDbRow -ConfigString $cs -Table Ext -PageSize 1 | ids) -join ','
(Get-ZPkiDbRow -ConfigString $cs -PageSize 2 | ids) -join ','
$e = (Get-ZPkiDbRow -ConfigString $cs -Table Ext)[0]; ""$($e.ExtensionFriendlyName) $($e.ExtensionFlags -is [long]) $((Get-ZPkiDbRow -ConfigString $cs)[0].NotAfter -is [datetime])"""));
        }

        [Fact]
        public void LastRowIdIsHighestRowIdOfTable()
        {
            // Cert's highest ID is 6 and Crl's is 3, which shows that -Table reaches the lookup.
            Assert.Equal(new[] { "6", "3" }, Lines("Get-ZPkiDbLastRowId -ConfigString $cs; Get-ZPkiDbLastRowId -ConfigString $cs -Table Crl"));
        }

        [Fact]
        public void SchemaListsColumnsWithTypes()
        {
            // Ten Cert columns are expected; 4 and 8 equal Db.Load's default lengths for long and
            // date, while CommonName's 64 differs from the string default of 2048, so it must come
            // from the header.
            var l = Lines("Get-ZPkiDbSchema -ConfigString $cs | % { '{0}:{1}:{2}:{3}:{4}' -f $_.Name, $_.Type, $_.DisplayName, $_.Indexed, $_.MaxLength }");
            Assert.Equal(10, l.Length);
            Assert.Equal("RequestID:Int:Issued Request ID:True:4", l[0]);
            Assert.Contains("NotBefore:Date:Certificate Effective Date:False:8", l);
            Assert.Contains("CommonName:String:Issued Common Name:True:64", l);
        }

        [Fact]
        public void RolesAndOnlineCheckTheCaAdPublishes()
        {
            // GetMyRoles ORs one bit per role at its index in its roles array, so Officer, Read
            // and Enroll give bits 1, 8 and 9 (0x302), listed in that order; Other CA yields a
            // single error naming it.
            var r = Ps.Run(Cs + @"Get-ZPkiAdcsRoles -ConfigString $cs; Test-ZPkiAdcsOnline -ConfigString $cs
Test-ZPkiAdcsOnline -ConfigString 'dc1.corp.example\Other CA'");
            Assert.Equal("Officer, Read, Enroll\nTrue", r.Text);
            Assert.Equal("No CA named Other CA found", r.Errors.Single());
        }

        [Fact]
        public void LastRowIdLooksForTheCaInTheDomainItNames()
        {
            // The first command fails on the unreachable DC, yet the second still finds the CA
            // through dc1 and warns with the config string it uses.
            var r = Ps.Run("Get-ZPkiAdRootDse -DomainController nosuch.corp.example; Get-ZPkiDbLastRowId -DomainController dc1.corp.example");
            Assert.Equal("6", r.Text);
            Assert.Contains(r.Warnings, w => w.EndsWith(@"dc1.corp.example\Corp Issuing CA"));
        }

        [Fact]
        public void BadArgumentsMissingComAndLocalCaFallback()
        {
            var tmp = Ps.TempDir();
            // After three bad inputs, a CA folder named for this machine lets Get-ZPkiDbLastRowId
            // without a config string fall back to it, as CCertConfig.GetConfig matches the
            // machine name; clearing the variable then makes every COM constructor throw Class not
            // registered, and finally restores it.
            var r = Ps.Run(Cs + $@"Get-ZPkiDbRow -ConfigString $cs -Filters 'RequestID~3'
Get-ZPkiDbRow -ConfigString $cs -Properties NoSuchColumn
Get-ZPkiDbRow -ConfigString 'not valid'
$db = $env:ZPKI_CERTADM_DB
try {{
    $env:ZPKI_CERTADM_DB = '{tmp}'
    $d = New-Item -ItemType Directory ""{tmp}/$([Environment]::MachineName)/Local CA""
    Copy-Item ""$db/dc1.corp.example/Corp Issuing CA/Cert.tsv"" $d
    Get-ZPkiDbLastRowId
    $env:ZPKI_CERTADM_DB = $null
    Get-ZPkiDbLastRowId -ConfigString $cs
}} finally {{ $env:ZPKI_CERTADM_DB = $db }}");
            // Errors arrive in script order; the copied Cert.tsv gives 6 as the last output, and
            // the single warning names the local config string.
            Assert.Equal(new[]
            {
                "Invalid filter 'RequestID~3', use <column><op><value> with op ==, >, >=, <, <=",
                "Invalid column: NoSuchColumn", "Config String invalid: not valid",
                "The CA administration COM objects are not installed: Class not registered",
            }, r.Errors);
            Assert.Equal("6", r.Out.Last().ToString());
            Assert.Equal("No Config string supplied. Connecting to " + System.Environment.MachineName + @"\Local CA", r.Warnings.Single());
        }
    }
}
