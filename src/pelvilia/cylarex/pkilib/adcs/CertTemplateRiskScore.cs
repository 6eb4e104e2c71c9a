using System;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkilib.adcs
{
    /// <summary>Scores the risk a certificate template carries.</summary>
    public class CertTemplateRiskScore
    {
        public CertTemplateRiskScore(IAdDiscovery ad) { }
        public ICertTemplate ProcessTemplate(ICertTemplate template) => throw new NotImplementedException();
    }
}
