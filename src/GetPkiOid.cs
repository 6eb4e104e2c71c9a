/*
 * Defines a cmdlet that resolves a dotted OID string to an OidW, either from the local table
 * through Oids.MapOid or, with -LookupOnline, through an asynchronous online lookup.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{

    [Cmdlet(VerbsCommon.Get, "ZPkiOid")]
    [OutputType(typeof(OidW))]
    public class GetPkiOid : BasePsCmdlet
    {
        bool _lookupOnline = false; 

        [Parameter(Mandatory = true, Position = 0, HelpMessage = "Dotted OID string")]
        public string Oid { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Query online service instead of using local database")]
        public SwitchParameter LookupOnline {
            get { return _lookupOnline; }
            set { _lookupOnline = value; }
        }

        protected override void ProcessRecord()
        {
            currentAction = "Lookup OID";
            if (_lookupOnline)
            {
                // Log output is buffered while the code blocks on the task's Result, then
                // released. Waiting keeps ProcessRecord synchronous, so WriteObject runs on the
                // pipeline thread as PowerShell requires.
                Dbg.log.StartBuffering();
                System.Threading.Tasks.Task<OidW> res = Oids.LookupOnlineAsync(Oid);
                OidW resOid = res.Result;
                Dbg.log.StopBuffering();
                WriteObject(resOid);
            }
            else
                WriteObject(Oids.MapOid(Oid), false);
        }
    }
}
