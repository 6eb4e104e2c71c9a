/*
 * Builds certificate template records from directory objects of class pKICertificateTemplate.
 * FindTemplates escapes the name, builds an LDAP filter, searches directly under the Certificate
 * Templates container of the configuration naming context for the attributes in attrs, and wraps
 * each hit in a CertTemplate. The constructor reads each attribute through helpers that turn
 * missing or unparsable values into null, 0, empty lists or zero periods. When given the
 * enrollment services, it also records which of them list the template's cn. RiskScore and
 * RiskFindings are not set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>msPKI-Certificate-Name-Flag bits (MS-CRTD CT_FLAG_*).</summary>
    [Flags]
    public enum TemplateNameFlags : uint
    {
        None = 0,
        EnrolleeSuppliesSubject = 0x1,
        OldCertSuppliesSubjectAndAltName = 0x8,
        EnrolleeSuppliesSubjectAltName = 0x10000,
        SubjectAltRequireDomainDns = 0x400000,
        SubjectAltRequireSpn = 0x800000,
        SubjectAltRequireDirectoryGuid = 0x1000000,
        SubjectAltRequireUpn = 0x2000000,
        SubjectAltRequireEmail = 0x4000000,
        SubjectAltRequireDns = 0x8000000,
        SubjectRequireDnsAsCn = 0x10000000,
        SubjectRequireEmail = 0x20000000,
        SubjectRequireCommonName = 0x40000000,
        /// <summary>
        /// 0x80000000 fits only because the enum is uint; the constructor casts through uint to
        /// keep this bit.
        /// </summary>
        SubjectRequireDirectoryPath = 0x80000000,
    }

    /// <summary>A certificate template.</summary>
    public interface ICertTemplate
    {
        string Name { get; }
        string DisplayName { get; }
        Oid TemplateOid { get; }
        int SchemaVersion { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        TemplateNameFlags NameFlags { get; }
        /// <summary>msPKI-Enrollment-Flag (0x2: pend all requests for manager approval).</summary>
        int EnrollmentFlags { get; }
        int PrivateKeyFlags { get; }
        List<Oid> ExtendedKeyUsages { get; }
        List<Oid> ApplicationPolicies { get; }
        int RaSignaturesRequired { get; }
        int MinimalKeySize { get; }
        TimeSpan ValidityPeriod { get; }
        TimeSpan RenewalPeriod { get; }
        List<AdAccessRule> Access { get; }
        /// <summary>Names of the enrollment services that publish it; null when not asked.</summary>
        List<string> PublishingCAs { get; }
        int RiskScore { get; set; }
        List<string> RiskFindings { get; }
    }

    /// <summary>A certificate template read from a pKICertificateTemplate object.</summary>
    public class CertTemplate : ICertTemplate
    {
        /// <summary>
        /// The attributes FindTemplates requests; the constructor reads each of them and no other
        /// template attribute.
        /// </summary>
        private static readonly string[] attrs = { "cn", "displayName", "msPKI-Cert-Template-OID",
            "msPKI-Template-Schema-Version", "revision", "msPKI-Template-Minor-Revision",
            "msPKI-Certificate-Name-Flag", "msPKI-Enrollment-Flag", "msPKI-Private-Key-Flag",
            "pKIExtendedKeyUsage", "msPKI-Certificate-Application-Policy", "msPKI-RA-Signature",
            "msPKI-Minimal-Key-Size", "pKIExpirationPeriod", "pKIOverlapPeriod", "nTSecurityDescriptor" };

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public Oid TemplateOid { get; set; }
        public int SchemaVersion { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public TemplateNameFlags NameFlags { get; set; }
        public int EnrollmentFlags { get; set; }
        public int PrivateKeyFlags { get; set; }
        public List<Oid> ExtendedKeyUsages { get; set; }
        public List<Oid> ApplicationPolicies { get; set; }
        public int RaSignaturesRequired { get; set; }
        public int MinimalKeySize { get; set; }
        public TimeSpan ValidityPeriod { get; set; }
        public TimeSpan RenewalPeriod { get; set; }
        public List<AdAccessRule> Access { get; set; }
        public List<string> PublishingCAs { get; set; }
        public int RiskScore { get; set; }
        public List<string> RiskFindings { get; } = new List<string>();

        public CertTemplate(AdObject o, IEnumerable<AdObject> enrollmentServices)
        {
            Name = ReadString(o, "cn");
            DisplayName = ReadString(o, "displayName");
            string oid = ReadString(o, "msPKI-Cert-Template-OID");
            // TemplateOid stays null when the object has no OID attribute; the display name
            // becomes the Oid's friendly name.
            if (oid != null)
                TemplateOid = new Oid(oid, DisplayName);
            SchemaVersion = ReadInt(o, "msPKI-Template-Schema-Version");
            MajorVersion = ReadInt(o, "revision");
            MinorVersion = ReadInt(o, "msPKI-Template-Minor-Revision");
            // A stored 2147483648 comes out of ReadInt as int -2147483648, and the uint cast turns
            // that into the 0x80000000 bit.
            NameFlags = (TemplateNameFlags)(uint)ReadInt(o, "msPKI-Certificate-Name-Flag");
            EnrollmentFlags = ReadInt(o, "msPKI-Enrollment-Flag");
            PrivateKeyFlags = ReadInt(o, "msPKI-Private-Key-Flag");
            ExtendedKeyUsages = ReadOids(o, "pKIExtendedKeyUsage");
            ApplicationPolicies = ReadOids(o, "msPKI-Certificate-Application-Policy");
            RaSignaturesRequired = ReadInt(o, "msPKI-RA-Signature");
            MinimalKeySize = ReadInt(o, "msPKI-Minimal-Key-Size");
            ValidityPeriod = ReadPeriod(o, "pKIExpirationPeriod");
            RenewalPeriod = ReadPeriod(o, "pKIOverlapPeriod");
            // Access comes from the object's security descriptor only when the search returned
            // one; otherwise the list is empty.
            if (o.ContainsKey("nTSecurityDescriptor"))
                Access = o.Access.ToList();
            else
                Access = new List<AdAccessRule>();
            // PublishingCAs stays null when the caller did not ask for the enrollment services.
            if (enrollmentServices != null)
            {
                PublishingCAs = new List<string>();
                foreach (var es in enrollmentServices)
                {
                    // Matched by cn, ignoring case; a service without certificateTemplates
                    // publishes nothing, and the name recorded is the service's cn.
                    if (es.ContainsKey("certificateTemplates") && es["certificateTemplates"].Values.Contains(Name, StringComparer.OrdinalIgnoreCase))
                        PublishingCAs.Add(es["cn"].Value);
                }
            }
        }

        /// <summary>The attribute's first value, or null when the object does not have it.</summary>
        private static string ReadString(AdObject o, string attribute)
        {
            if (!o.ContainsKey(attribute))
                return null;
            return o[attribute].Value;
        }

        /// <summary>The attribute's first value as a number, or 0 when it is missing or not a number.</summary>
        private static int ReadInt(AdObject o, string attribute)
        {
            long value;
            // TryParse fails on null, so a missing attribute gives 0, as does text that is not a
            // number.
            if (!long.TryParse(ReadString(o, attribute), out value))
                return 0;
            // The unchecked cast keeps the low 32 bits, so an unsigned flag value such as
            // 4294967295 becomes -1 rather than throwing.
            return (int)value;
        }

        /// <summary>The attribute's values as OIDs, or an empty list when it is missing.</summary>
        private static List<Oid> ReadOids(AdObject o, string attribute)
        {
            if (!o.ContainsKey(attribute))
                return new List<Oid>();
            // One Oid per value, in the order the directory returned them.
            return o[attribute].Values.Select(v => new Oid(v)).ToList();
        }

        /// <summary>
        /// A period stored as 8 bytes holding a negative count of 100-ns ticks, or zero when the
        /// attribute is missing or has another size.
        /// </summary>
        private static TimeSpan ReadPeriod(AdObject o, string attribute)
        {
            if (!o.ContainsKey(attribute))
                return TimeSpan.Zero;
            byte[] value = o[attribute].BinaryValue;
            if (value == null || value.Length != 8)
                return TimeSpan.Zero;
            // The stored count is negative, so it is negated: a stored -864000000000 ticks, read
            // in the machine's byte order, gives one day.
            return TimeSpan.FromTicks(-BitConverter.ToInt64(value));
        }

        public override string ToString() => Name;

        /// <summary>Templates by cn or displayName, "" for all, with publishing CAs when asked.</summary>
        public static IEnumerable<ICertTemplate> FindTemplates(IAdDiscovery ad, string name, bool includePublishingCAs)
        {
            // A null name is treated as "", which matches every template.
            string e = EscapeFilterValue(name ?? "");
            string filter = "(&(objectClass=pKICertificateTemplate)";
            // Empty name gives "(&(objectClass=pKICertificateTemplate))"; the name Web gives
            // "(&(objectClass=pKICertificateTemplate)(|(cn=Web)(displayName=Web)))".
            if (e == "")
                filter += ")";
            else
                filter += $"(|(cn={e})(displayName={e})))";
            var q = new AdQuery
            {
                BaseObject = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + ad.GetAdRootDse()["configurationNamingContext"].Value,
                SearchScope = AdQuery.OneLevel,
                LdapFilter = filter,
            };
            q.ReturnAttributes.AddRange(attrs.Select(a => new AdSchemaAttribute(a)));
            Dbg.log.Debug("Searching templates: " + q.LdapFilter);
            // Enrollment services are read once and shared by every template; null keeps each
            // PublishingCAs null.
            var cas = includePublishingCAs ? ad.GetEnrollmentServices().ToList() : null;
            // ToList runs the search now and builds every template before returning.
            return ad.FindAdObject(q).Select(o => (ICertTemplate)new CertTemplate(o, cas)).ToList();
        }

        /// <summary>Escapes the characters an LDAP filter value may not hold as \xx (RFC 4515).</summary>
        private static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                // Backslash, star, parentheses and NUL become a backslash and two lower-case hex
                // digits, so "a*b" becomes "a\2ab".
                if ("\\*()\0".Contains(c))
                    sb.Append("\\" + ((int)c).ToString("x2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
