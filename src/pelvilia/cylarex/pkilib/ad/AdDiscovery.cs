using System;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkilib.ad
{
    /// <summary>
    /// IAdDiscovery over LDAP, bound with Negotiate as the signed-in user.
    /// </summary>
    public class AdDiscovery : IAdDiscovery
    {
        public AdDiscovery(string domainController, string domain, bool userDomain, string site, bool dnsOnly)
        {
        }

        public string PkiContainerOid => throw new NotImplementedException();
        public AdObject GetAdRootDse() => throw new NotImplementedException();
        public AdObject GetAdDomain() => throw new NotImplementedException();
        public AdObject GetAdForest() => throw new NotImplementedException();
        public string GetForestOid() => throw new NotImplementedException();
        public MsSchemaVersions GetSchemaVersions(string exchDomainDn) => throw new NotImplementedException();
        public IEnumerable<AdObject> FindAdObject(AdQuery q) => throw new NotImplementedException();
        public void AddQueryDefaultUserProperties(AdQuery q) => throw new NotImplementedException();
        public IEnumerable<string> getAdCasConfigString() => throw new NotImplementedException();
        public IEnumerable<AdObject> GetEnrollmentServices() => throw new NotImplementedException();

        public IEnumerable<ICertTemplate> getAdTemplates(string name, bool includePublishingCAs = false)
        {
            return CertTemplate.FindTemplates(this, name, includePublishingCAs);
        }

        /// <summary>
        /// Reads the binary attribute an ldap:// URI names (ldap://host/DN?attribute?base?filter);
        /// a host in the URI wins over the manager's target.
        /// </summary>
        public static byte[] ReadLdapUri(Uri uri, PkiManager pm) => throw new NotImplementedException();
    }
}
