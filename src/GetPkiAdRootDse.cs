/*
 * Reads the root DSE of the connected directory and writes it as a PowerShell object; the trace
 * line records which cmdlet entered ProcessRecord.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdRootDse")]
    [OutputType(typeof(AdObject))]
    [Alias("zpadrdse")]
    public class GetPkiAdRootDse : AdPsCmdlet
    {
        protected override void ProcessRecord()
        {
            currentAction = "Fetching AD root DSE";
            l.Trace($"{GetType().Name}.ProcessRecord()");
            Write(() => ad.GetAdRootDse().ToPsObject());
        }
    }
}
