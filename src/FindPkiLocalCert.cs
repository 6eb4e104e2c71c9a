/*
 * Searches local Windows certificate stores for certificates that match a search string, once for
 * each string received from the pipeline. The SpecificSearch set picks one store location and
 * store name, defaulting to the current user's personal store. GlobalSearch leaves both unset and
 * hands nulls to WindowsCertificate.FindCertificate, whose matches are written out.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;
using System.Security.Cryptography.X509Certificates;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Find, "ZPkiLocalCert")]
    [OutputType(typeof(ICertificate))]
    [Alias("fzpcert")]
    public class FindPkiLocalCert : BasePsCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, HelpMessage = "Search string")]
        public string SearchFor { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Certificate store location", ParameterSetName = "SpecificSearch")]
        public StoreLocation? Store { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Certificate store name", ParameterSetName = "SpecificSearch")]
        public StoreName? StoreName { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Search in all stores and locations", ParameterSetName = "GlobalSearch")]
        public SwitchParameter GlobalSearch { get; set; }

        protected override void ProcessRecord()
        {
            currentAction = "FindCerts";
            Write(() =>
            {
                StoreLocation? location = null;
                StoreName? storeName = null;
                // When GlobalSearch is bound, both values stay null; this is the only path that
                // passes nulls on.
                if (!MyInvocation.BoundParameters.ContainsKey("GlobalSearch"))
                {
                    // An unbound Store gives CurrentUser and an unbound StoreName gives My,
                    // together the current user's personal store.
                    location = Store ?? StoreLocation.CurrentUser;
                    storeName = StoreName ?? System.Security.Cryptography.X509Certificates.StoreName.My;
                }
                l.Debug($"Searching {location}\\{storeName} for {SearchFor}");
                return WindowsCertificate.FindCertificate(SearchFor, location, storeName);
            }, true);
        }
    }
}
