/*
 * Asks the AD helper for the forest OID and writes the returned value to the pipeline through the
 * base class's Write wrapper.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.ad;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdForestOid")]
    [OutputType(typeof(string))]
    public class GetPkiAdForestOid : AdPsCmdlet
    {
        protected override void ProcessRecord()
        {
            currentAction = "Get forest OID";
            Write(() => this.ad.GetForestOid());
        }
    }
}
