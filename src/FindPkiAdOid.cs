/*
 * Lists the enterprise OID objects that sit one level under the PKI OID container, optionally
 * narrowed by OID kind and by a substring of the display name. The root DSE is read first and must
 * expose the configuration naming context. The filter string is then built piece by piece and
 * wrapped in an AND only when a clause was added. The query asks for a fixed set of attributes,
 * and each hit is written as a PowerShell object.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkiclient.ps;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Find, "ZPkiAdOid")]
    [OutputType(typeof(IEnumerable<AdObject>))]
    public class FindPkiAdOid : AdPsCmdlet
    {
        /// <summary>
        /// These attributes are added to every query; displayName is listed twice, but the Contains
        /// check in the add loop keeps only one copy in ReturnAttributes.
        /// </summary>
        private List<AdSchemaAttribute> defaultAttributes = new List<AdSchemaAttribute> {
                AdSchema.displayName, AdSchema.cn, AdSchema.msDSOIDToGroupLink, 
                AdSchema.msPKIOIDAttribute, AdSchema.msPKIOIDCPS, AdSchema.msPKIOIDLocalizedName, 
                AdSchema.msPKIOIDUserNotice, AdSchema.msPKICertTemplateOID, 
                AdSchema.name, AdSchema.displayName
            };

        [Parameter(Mandatory = false, HelpMessage = "Search by name. Will match attribute displayName")]
        public string Name { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Oid type to search for. Must be 'Template', 'IssuancePolicy', or 'ApplicationPolicy'.")]
        [ValidateSet("Template", "IssuancePolicy", "ApplicationPolicy")]
        public string Type { get; set; }


        protected override void ProcessRecord()
        {
            currentAction = "Search for AD OID object(s)";
            var rootDse = query.TryFunction(() => ad.GetAdRootDse());
            if (rootDse == null)
            {
                return;
            }
            if (!rootDse.ContainsKey("configurationnamingcontext")) l.ErrTerminate("Could not determine default naming context");
            var configurationNc = rootDse["configurationnamingcontext"].Value;
            var LdapFilter = "(objectClass=msPKI-Enterprise-Oid)";

            // This is built even when Name is unbound; EscapeLdapValue then returns null and the
            // result is "**", but it is only used when Name was bound.
            var name = "*" + EscapeLdapValue(Name) + "*";
            bool filterAtt = false;
            if (MyInvocation.BoundParameters.ContainsKey("Type"))
            {
                if (Type.ToLower() == "template")
                {
                    // Type maps to a flags value: Template gives 1, IssuancePolicy gives 2, and
                    // the remaining ValidateSet value, ApplicationPolicy, gives 3. ToLower makes
                    // the comparison case-insensitive, matching ValidateSet, which accepts any
                    // case.
                    LdapFilter += "(flags=1)"; 
                    // Without a Name, template lookups also require that a displayName is present.
                    if (!MyInvocation.BoundParameters.ContainsKey("Name")) LdapFilter += "(displayName=*)";
                }
                else if (Type.ToLower() == "issuancepolicy") LdapFilter += "(flags=2)";
                else LdapFilter += "(flags=3)";
                filterAtt = true;
            }
            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                // display name match can be combined with the rest
                LdapFilter += "(displayname="+name+")";
                filterAtt = true;
            }
            // A lone objectClass clause is already a valid filter, but added clauses must be
            // ANDed. For example, Type Template with no Name gives
            // (&(objectClass=msPKI-Enterprise-Oid)(flags=1)(displayName=*)).
            if (filterAtt) LdapFilter = "(&" + LdapFilter + ")";

            var q = new AdQuery
            {
                LdapFilter = LdapFilter,
                BaseObject = this.ad.PkiContainerOid,
                SearchScope = AdQuery.OneLevel,
            };
            foreach (var da in defaultAttributes)
                if (!q.ReturnAttributes.Contains(da)) q.ReturnAttributes.Add(da);
            var oids = query.TryFunction(() => this.ad.FindAdObject(q));
            foreach (var o in oids) WriteObject(o.ToPsObject());
            return;
        }

        /// <summary>
        /// Turns backslash, parentheses and NUL into LDAP hex escapes. Backslash is replaced first
        /// so the backslashes that later replacements introduce are not escaped again; for example,
        /// a(b becomes a\28b. An asterisk passes through unchanged and so acts as a wildcard.
        /// </summary>
        private static string EscapeLdapValue(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
