/*
 * Reads the Active Directory forest object through the shared AD helper and writes it to the
 * pipeline as a PowerShell object each time a record is processed.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdForest")]
    [OutputType(typeof(AdObject))]
    [Alias("gzpadfrst")]
    public class GetPkiAdForest : AdPsCmdlet
    {
        protected override void ProcessRecord()
        {
            currentAction = "Fetching AD forest";
            Write(() => ad.GetAdForest().ToPsObject());
        }
    }
}
