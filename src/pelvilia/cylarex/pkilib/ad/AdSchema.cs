/*
 * Names directory attributes by their schema spelling while letting them compare
 * case-insensitively. AdSchemaAttribute holds one name and treats names that differ only in case
 * as equal. AdSchema lists the attributes the library names, and a lookup built by reflection maps
 * any casing of them back to the canonical spelling. AdQuery and MsSchemaVersions are plain
 * holders for a search and for version strings read from the directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.ad
{
    /// <summary>
    /// An attribute's name as the schema spells it, and lower-case.
    /// </summary>
    public class AdSchemaAttribute
    {
        public AdSchemaAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string NameLc => Name.ToLowerInvariant();

        /// <summary>
        /// Equality and hashing both use the lower-case form, so cn and CN are equal and hash
        /// alike, as Contains and dictionary lookups require.
        /// </summary>
        public override bool Equals(object obj)
        {
            var a = obj as AdSchemaAttribute;
            return a != null && a.NameLc == NameLc;
        }

        public override int GetHashCode()
        {
            return NameLc.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The schema attributes the library and the cmdlets name.
    /// </summary>
    public static class AdSchema
    {
        public static readonly AdSchemaAttribute nTSecurityDescriptor = new AdSchemaAttribute("nTSecurityDescriptor");
        public static readonly AdSchemaAttribute objectReferenceProperty = new AdSchemaAttribute("objectReferenceProperty");
        public static readonly AdSchemaAttribute displayName = new AdSchemaAttribute("displayName");
        public static readonly AdSchemaAttribute cn = new AdSchemaAttribute("cn");
        public static readonly AdSchemaAttribute name = new AdSchemaAttribute("name");
        public static readonly AdSchemaAttribute msDSOIDToGroupLink = new AdSchemaAttribute("msDS-OIDToGroupLink");
        public static readonly AdSchemaAttribute msPKIOIDAttribute = new AdSchemaAttribute("msPKI-OID-Attribute");
        public static readonly AdSchemaAttribute msPKIOIDCPS = new AdSchemaAttribute("msPKI-OID-CPS");
        public static readonly AdSchemaAttribute msPKIOIDLocalizedName = new AdSchemaAttribute("msPKI-OIDLocalizedName");
        public static readonly AdSchemaAttribute msPKIOIDUserNotice = new AdSchemaAttribute("msPKI-OID-User-Notice");
        public static readonly AdSchemaAttribute msPKICertTemplateOID = new AdSchemaAttribute("msPKI-Cert-Template-OID");

        /// <summary>
        /// Built by reflection from every public static field, so adding a field registers it. The
        /// field is declared after them because static initializers run in textual order; placed
        /// above them, it would read nulls. Two names equal apart from case would make ToDictionary
        /// throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, AdSchemaAttribute> known = typeof(AdSchema).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (AdSchemaAttribute)f.GetValue(null)).ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The schema's spelling of a name the caller typed; an unknown name keeps the typed spelling,
        /// or throws with failIfUnknown.
        /// </summary>
        public static AdSchemaAttribute GetSchemaNameFor(string name, bool failIfUnknown)
        {
            // For example, mspki-cert-template-oid returns the shared msPKI-Cert-Template-OID
            // instance.
            if (known.TryGetValue(name, out var a))
                return a;
            if (failIfUnknown)
                throw new UserArgumentException("Unknown attribute: " + name);
            // An unknown name gives a new instance with the typed spelling.
            return new AdSchemaAttribute(name);
        }
    }

    /// <summary>
    /// An LDAP search: filter, base, scope ("Base", "OneLevel", "Subtree") and attributes.
    /// </summary>
    public class AdQuery
    {
        /// <summary>
        /// Scopes are kept as strings, and FindAdObject parses them case-insensitively into the
        /// LDAP SearchScope.
        /// </summary>
        public const string OneLevel = "OneLevel";
        public const string Subtree = "Subtree";
        /// <summary>
        /// The default filter matches every object.
        /// </summary>
        public string LdapFilter { get; set; } = "(objectClass=*)";
        public string BaseObject { get; set; }
        public string SearchScope { get; set; } = Subtree;
        public List<AdSchemaAttribute> ReturnAttributes { get; } = new List<AdSchemaAttribute>();
    }

    /// <summary>
    /// Schema versions of AD and Exchange; absent ones stay empty.
    /// </summary>
    public class MsSchemaVersions
    {
        public string AdSchemaVersion { get; set; }
        /// <summary>
        /// The value is null when Read finds no object or attribute; for example, a forest without
        /// the Exchange schema object leaves this null.
        /// </summary>
        public string ExchangeSchemaVersion { get; set; }
        public string ExchangeSystemVersion { get; set; }
    }
}
