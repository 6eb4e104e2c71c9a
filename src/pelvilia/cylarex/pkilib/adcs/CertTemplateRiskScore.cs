using System;
using System.Collections.Generic;
using System.Linq;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkilib.adcs
{
    /// <summary>
    /// Scores the risk a certificate template carries from its own settings: each finding adds
    /// its points ("[+n] why") to RiskScore.
    /// </summary>
    public class CertTemplateRiskScore
    {
        /// <summary>
        /// Extended-right GUIDs counted as enroll rights, together with Guid.Empty (every extended
        /// right).
        /// </summary>
        private static readonly Guid enroll = new Guid("0e10c968-78fb-11d2-90d4-00c04f79dc55");
        private static readonly Guid autoEnroll = new Guid("a05b8cc2-17bc-4802-a710-e7c15ab866a2");
        /// <summary>
        /// EKUs counted as allowing client authentication.
        /// </summary>
        private static readonly string[] clientAuth = { "1.3.6.1.5.5.7.3.2", "1.3.6.1.4.1.311.20.2.2", "1.3.6.1.5.2.3.4" };
        private readonly IAdDiscovery ad;
        /// <summary>
        /// Built once per instance, on the first template, from the domain's SID.
        /// </summary>
        private Dictionary<string, string> broad;

        public CertTemplateRiskScore(IAdDiscovery ad)
        {
            this.ad = ad;
        }

        /// <summary>Sets RiskScore and RiskFindings of the template and returns it.</summary>
        public ICertTemplate ProcessTemplate(ICertTemplate t)
        {
            if (broad == null)
            {
                string dom = AdObject.SidToString(ad.GetAdDomain()["objectSid"].BinaryValue, 0);
                broad = new Dictionary<string, string>
                {
                    ["S-1-1-0"] = "Everyone",
                    ["S-1-5-11"] = "Authenticated Users",
                    [dom + "-513"] = "Domain Users",
                    [dom + "-515"] = "Domain Computers",
                };
            }
            // Clearing first keeps scores from adding up when the same template is processed
            // again.
            t.RiskFindings.Clear();
            t.RiskScore = 0;
            // EKUs and application policies count together; a template with neither counts as any
            // purpose.
            var ekus = t.ExtendedKeyUsages.Concat(t.ApplicationPolicies).Select(o => o.Value).ToList();
            if (t.NameFlags.HasFlag(TemplateNameFlags.EnrolleeSuppliesSubject))
                AddFinding(t, 3, "Enrollee supplies the subject");
            // The else branch keeps an any-purpose template from also scoring for client
            // authentication.
            if (ekus.Count == 0 || ekus.Contains("2.5.29.37.0"))
                AddFinding(t, 3, "Any purpose (no EKU or anyExtendedKeyUsage)");
            else if (ekus.Intersect(clientAuth).Any())
                AddFinding(t, 2, "EKU allows client authentication");
            if (ekus.Contains("1.3.6.1.4.1.311.20.2.1"))
                AddFinding(t, 3, "Certificate request agent EKU");
            if ((t.EnrollmentFlags & 0x2) == 0)
                AddFinding(t, 1, "No manager approval");
            if (t.RaSignaturesRequired == 0)
                AddFinding(t, 1, "No authorized signatures required");
            // Deny rules are ignored. Grouping by SID gives each broad group at most one finding,
            // and write rights outrank enroll.
            foreach (var g in t.Access.Where(r => r.Allow && broad.ContainsKey(r.Sid)).GroupBy(r => r.Sid))
            {
                if (g.Any(r => (r.Rights & (AdRights.WriteDacl | AdRights.WriteOwner | AdRights.WriteProperty)) != 0))
                    AddFinding(t, 5, broad[g.Key] + " can write the template");
                else if (g.Any(r => r.Rights.HasFlag(AdRights.ExtendedRight) && (r.ObjectType == Guid.Empty || r.ObjectType == enroll || r.ObjectType == autoEnroll)))
                    AddFinding(t, 3, broad[g.Key] + " can enroll");
            }
            // Null (publishing CAs not asked for) adds no finding.
            if (t.PublishingCAs != null && t.PublishingCAs.Count > 0)
                AddFinding(t, 1, "Published by " + string.Join(", ", t.PublishingCAs));
            return t;
        }

        /// <summary>Adds the points to the template's RiskScore and the finding "[+points] why" to its RiskFindings.</summary>
        private static void AddFinding(ICertTemplate t, int points, string why)
        {
            t.RiskScore += points;
            t.RiskFindings.Add($"[+{points}] {why}");
        }
    }
}
