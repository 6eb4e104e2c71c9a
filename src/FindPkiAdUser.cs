/*
 * Searches Active Directory for user objects, optionally matching a name fragment across several
 * naming attributes, and writes each result as a PowerShell object. When SearchBase is not bound,
 * the root DSE's default naming context is written into SearchBase itself before the query is
 * built. The library's default user properties are then added, followed by any the caller asked
 * for.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Find, "ZPkiAdUser")]
    [OutputType(typeof(IEnumerable<AdObject>))]
    public class FindPkiAdUser : AdPsCmdlet
    {
        [Parameter(Mandatory = false, HelpMessage = "Search by name. Will match attributes 'name', 'cn', 'displayname', or 'samaccountname'")]
        public String Name { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Search in OU/container")]
        public String SearchBase { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Search scope. Must be Base, OneLevel, or Subtree.")]
        [ValidateSet("OneLevel", "Base", "Subtree")]
        public String SearchScope { get; set; } = "Subtree";

        [Parameter(Mandatory = false, HelpMessage = "Select properties to return")]
        public String[] Properties { get; set; }


        protected override void ProcessRecord()
        {
            currentAction = "Search for AD object(s)";
            // Falls back to the domain root only when the parameter was not bound, and then
            // overwrites the property so the AdQuery below reads SearchBase in both cases.
            if (!MyInvocation.BoundParameters.ContainsKey("SearchBase"))
            {
                var rootDse = query.TryFunction(() => ad.GetAdRootDse());
                if (rootDse == null)
                {
                    return;
                }
                if (!rootDse.ContainsKey("defaultnamingcontext")) l.ErrTerminate("Could not determine default naming context");
                SearchBase = rootDse["defaultnamingcontext"].Value;
            }

            var LdapFilter = "(objectClass=user)";
            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                var name = EscapeLdapValue(Name);
                // cn, name, displayname and samaccountname match the fragment anywhere in the
                // value, while mail and userPrincipalName need an exact match. For Name bob the
                // filter is
                // (&(objectClass=user)(|(cn=*bob*)(name=*bob*)(displayname=*bob*)(samaccountname=*bob*)(mail=bob)(userPrincipalName=bob))).
                LdapFilter = "(&" + LdapFilter + "(|" +
                    "(cn=*" + name + "*)" + 
                    "(name=*" + name + "*)" + 
                    "(displayname=*" + name + "*)" + 
                    "(samaccountname=*" + name + "*)" +
                    "(mail=" + name + ")" +
                    "(userPrincipalName=" + name + ")" +
                    "))";
            }
            var q = new AdQuery
            {
                LdapFilter = LdapFilter,
                BaseObject = SearchBase,
                SearchScope = SearchScope,
            };
            // The default user properties go in before the caller's Properties, so both sets end
            // up in the query.
            this.ad.AddQueryDefaultUserProperties(q);
            AddUserProperties(q, Properties);
            var users = query.TryFunction(() => this.ad.FindAdObject(q));
            foreach (var u in users) WriteObject(u.ToPsObject());
            return;
        }

        /// <summary>
        /// Uses the same escaping as the OID search: backslash is replaced first so later escapes
        /// are not doubled, and * is left as is.
        /// </summary>
        private static string EscapeLdapValue(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
