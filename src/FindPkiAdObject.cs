/*
 * Runs a caller-supplied LDAP filter against Active Directory and writes each matching object to
 * the pipeline as a PowerShell object. The search root comes from SearchBase when the caller bound
 * it, and otherwise from the root DSE's default naming context. Scope and any extra return
 * properties are copied into an AdQuery, which then runs through the shared query helper.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Find, "ZPkiAdObject")]
    [OutputType(typeof(IEnumerable<AdObject>))]
    [Alias("zpadfo")]
    public class FindPkiAdObject : AdPsCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Ldap query filter")]
        public String LdapFilter { get; set; } = "(objectClass)*";

        [Parameter(Mandatory = false, HelpMessage = "Ldap query search root. Defaults to current user's domain root")]
        public String SearchBase { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Search scope. Must be Base, OneLevel, or Subtree.")]
        [ValidateSet("OneLevel", "Base", "Subtree")]
        public String SearchScope { get; set; } = "Subtree";

        [Parameter(Mandatory = false, HelpMessage = "Select properties to return")]
        public String[] Properties { get; set; }


        protected override void ProcessRecord()
        {
            currentAction = "Search for AD object(s)";
            l.Trace($"{GetType().Name}.ProcessRecord()");

            var searchBase = "";
            // Checks BoundParameters rather than null, so an explicitly passed empty SearchBase is
            // used as is instead of falling back to the domain root.
            if (MyInvocation.BoundParameters.ContainsKey("SearchBase")) searchBase = SearchBase;
            else
            {
                var rootDse = query.TryFunction(() => ad.GetAdRootDse());
                // A null root DSE ends this record without searching or writing anything.
                if (rootDse == null)
                {
                    return;
                }
                searchBase = rootDse["defaultnamingcontext"].Value;
            }
            
            var q = new AdQuery
            {
                LdapFilter = LdapFilter,
                BaseObject = searchBase,
                SearchScope = SearchScope,
            };
            // Extra properties are added only when the caller gave some; otherwise the query keeps
            // the attributes AdQuery starts with.
            if (Properties != null) AddUserProperties(q, Properties);
            var objects = query.TryFunction(() => ad.FindAdObject(q));
            foreach (var o in objects)
                Write(() => o.ToPsObject());
            return;
        }
    }
}
