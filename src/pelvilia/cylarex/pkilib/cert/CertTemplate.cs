using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using pelvilia.cylarex.pkilib.ad;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>msPKI-Certificate-Name-Flag bits.</summary>
    [Flags]
    public enum TemplateNameFlags
    {
        None = 0,
        EnrolleeSuppliesSubject = 1,
    }

    /// <summary>A certificate template.</summary>
    public interface ICertTemplate
    {
        Oid TemplateOid { get; }
        TemplateNameFlags NameFlags { get; }
    }

    /// <summary>A certificate template read from a pKICertificateTemplate object.</summary>
    public class CertTemplate : ICertTemplate
    {
        public Oid TemplateOid { get; set; }
        public TemplateNameFlags NameFlags { get; set; }

        /// <summary>Templates by cn or displayName, "" for all, with publishing CAs when asked.</summary>
        public static IEnumerable<ICertTemplate> FindTemplates(IAdDiscovery ad, string name, bool includePublishingCAs) => throw new NotImplementedException();
    }
}
