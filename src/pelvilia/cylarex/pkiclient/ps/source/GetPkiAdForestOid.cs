/*
 * Writes the forest OID returned by adcs.Util.GetForestOid as one string.
 */
using System.Management.Automation;
namespace pelvilia.cylarex.pkiclient.ps.source
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdForestOid")]
    [OutputType(typeof(string))]
    public class GetPkiAdForestOid : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(pkilib.adcs.Util.GetForestOid());
        }
    }
}
