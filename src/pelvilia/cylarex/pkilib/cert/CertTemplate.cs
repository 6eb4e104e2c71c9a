using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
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
            string S(string a) => o.ContainsKey(a) ? o[a].Value : null;
            int I(string a) => (int)(long.TryParse(S(a), out long v) ? v : 0);
            List<Oid> L(string a) => o.ContainsKey(a) ? o[a].Values.Select(v => new Oid(v)).ToList() : new List<Oid>();
            TimeSpan P(string a) => o.ContainsKey(a) && o[a].BinaryValue?.Length == 8 ? TimeSpan.FromTicks(-BitConverter.ToInt64(o[a].BinaryValue)) : TimeSpan.Zero;
            Name = S("cn");
            DisplayName = S("displayName");
            TemplateOid = S("msPKI-Cert-Template-OID") is string oid ? new Oid(oid, DisplayName) : null;
            SchemaVersion = I("msPKI-Template-Schema-Version");
            MajorVersion = I("revision");
            MinorVersion = I("msPKI-Template-Minor-Revision");
            NameFlags = (TemplateNameFlags)(uint)I("msPKI-Certificate-Name-Flag");
            EnrollmentFlags = I("msPKI-Enrollment-Flag");
            PrivateKeyFlags = I("msPKI-Private-Key-Flag");
            ExtendedKeyUsages = L("pKIExtendedKeyUsage");
            ApplicationPolicies = L("msPKI-Certificate-Application-Policy");
            RaSignaturesRequired = I("msPKI-RA-Signature");
            MinimalKeySize = I("msPKI-Minimal-Key-Size");
            ValidityPeriod = P("pKIExpirationPeriod");
            RenewalPeriod = P("pKIOverlapPeriod");
            Access = o.ContainsKey("nTSecurityDescriptor") ? o.Access.ToList() : new List<AdAccessRule>();
            PublishingCAs = enrollmentServices?.Where(es => es.ContainsKey("certificateTemplates")
                && es["certificateTemplates"].Values.Contains(Name, StringComparer.OrdinalIgnoreCase)).Select(es => es["cn"].Value).ToList();
        }

        public override string ToString() => Name;

        /// <summary>Templates by cn or displayName, "" for all, with publishing CAs when asked.</summary>
        public static IEnumerable<ICertTemplate> FindTemplates(IAdDiscovery ad, string name, bool includePublishingCAs)
        {
            string e = string.Concat((name ?? "").Select(c => "\\*()\0".Contains(c) ? "\\" + ((int)c).ToString("x2") : c.ToString()));
            var q = new AdQuery
            {
                BaseObject = "CN=Certificate Templates,CN=Public Key Services,CN=Services," + ad.GetAdRootDse()["configurationNamingContext"].Value,
                SearchScope = AdQuery.OneLevel,
                LdapFilter = "(&(objectClass=pKICertificateTemplate)" + (e == "" ? ")" : $"(|(cn={e})(displayName={e})))"),
            };
            q.ReturnAttributes.AddRange(attrs.Select(a => new AdSchemaAttribute(a)));
            Dbg.log.Debug("Searching templates: " + q.LdapFilter);
            var cas = includePublishingCAs ? ad.GetEnrollmentServices().ToList() : null;
            return ad.FindAdObject(q).Select(o => (ICertTemplate)new CertTemplate(o, cas)).ToList();
        }
    }
}
