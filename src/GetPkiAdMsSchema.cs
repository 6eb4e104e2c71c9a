/*
 * Reads schema version information from Active Directory and writes it out. The optional
 * ExchDomainDN is only checked for containing an equals sign, so any string such as DC=x passes.
 * When the parameter is unbound, null is passed to GetSchemaVersions.
 */
using System;
using System.Management.Automation;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdMsSchema")]
    [OutputType(typeof(MsSchemaVersions))]
    [Alias("gzpmsschema")]
    public class GetPkiAdMsSchema : AdPsCmdlet
    {
        [Parameter(Mandatory = false, HelpMessage = "Check exchange system version in this domain (distinguished name)")]
        public String ExchDomainDN { get; set; }


        protected override void ProcessRecord()
        {
            if(MyInvocation.BoundParameters.ContainsKey("ExchDomainDN"))
                if (!ExchDomainDN.Contains("=")) 
                    l.ErrArgumentTerminate("ExchDomainDN parameter must be in Distinguished Name form.");
            currentAction = "Fetching schema versions from AD";
            Write(() => ad.GetSchemaVersions(ExchDomainDN));
        }
    }
}
