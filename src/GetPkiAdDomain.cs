/*
 * Fetches the Active Directory domain object through the shared AD helper and writes it to the
 * pipeline as a PowerShell object, once per record processed.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdDomain")]
    [OutputType(typeof(AdObject))]
    [Alias("gzpaddom")]
    public class GetPkiAdDomain : AdPsCmdlet
    {
        
        protected override void ProcessRecord()
        {
            currentAction = "Fetching AD domain";
            
            Write(() => ad.GetAdDomain().ToPsObject());
        }
    }
}
