using System.Collections.Generic;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkilib.ad
{
    /// <summary>
    /// Queries a domain's directory.
    /// </summary>
    public interface IAdDiscovery
    {
        AdObject GetAdRootDse();
        AdObject GetAdDomain();
        AdObject GetAdForest();
        /// <summary>msPKI-Cert-Template-OID of the forest's OID container.</summary>
        string GetForestOid();
        MsSchemaVersions GetSchemaVersions(string exchDomainDn);
        IEnumerable<AdObject> FindAdObject(AdQuery q);
        void AddQueryDefaultUserProperties(AdQuery q);
        /// <summary>DN of CN=OID,CN=Public Key Services,CN=Services in the configuration NC.</summary>
        string PkiContainerOid { get; }
        /// <summary>dNSHostName\cn of each enrollment service.</summary>
        IEnumerable<string> getAdCasConfigString();
        /// <summary>The pKIEnrollmentService objects (cn, dNSHostName, certificateTemplates, cACertificate).</summary>
        IEnumerable<AdObject> GetEnrollmentServices();
        /// <summary>Templates by cn or displayName, "" for all.</summary>
        IEnumerable<ICertTemplate> getAdTemplates(string name, bool includePublishingCAs = false);
    }
}
