/*
 * Writes the form of the given OID that names OID objects in the forest OID container, as computed
 * by adcs.Util.OidToOidCn. Oid is mandatory, so PowerShell prompts for it when it is missing.
 */
using System.Management.Automation;
using pkilib = pelvilia.cylarex.pkilib;
namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiOidCnFromOid")]
    [OutputType(typeof(string))]
    public class GetPkiOidCnFromOid : PSCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "This OID will be converted to form used for OID object names in forest OID Container.")]
        public string Oid { get; set; }
        protected override void ProcessRecord()
        {
            WriteObject(pkilib.adcs.Util.OidToOidCn(Oid));
        }
    }
}
