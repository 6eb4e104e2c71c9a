using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A certificate as the library hands it out.</summary>
    public interface ICertificate
    {
        X509Certificate2 XCertificate { get; }
    }

    /// <summary>A certificate from an X509 store or a TLS handshake.</summary>
    public class WindowsCertificate : ICertificate
    {
        public WindowsCertificate(X509Certificate2 cert)
        {
            XCertificate = cert;
        }
        public X509Certificate2 XCertificate { get; }
        public override string ToString() => XCertificate.Subject;

        /// <summary>
        /// Certificates whose subject, issuer, thumbprint or serial contains text, in the given
        /// store, or in every location and store name when both are null.
        /// </summary>
        public static IEnumerable<ICertificate> FindCertificate(string text, StoreLocation? location = null, StoreName? store = null)
        {
            var res = new List<ICertificate>();
            StoreLocation[] locations;
            if (location.HasValue)
                locations = new[] { location.Value };
            else
                locations = Enum.GetValues<StoreLocation>();
            StoreName[] storeNames;
            if (store.HasValue)
                storeNames = new[] { store.Value };
            else
                storeNames = Enum.GetValues<StoreName>();
            foreach (var l in locations)
            {
                foreach (var n in storeNames)
                {
                    using var s = new X509Store(n, l);
                    try
                    {
                        s.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    }
                    catch (Exception ex) when (!(location.HasValue && store.HasValue) && (ex is CryptographicException || ex is PlatformNotSupportedException))
                    {
                        Dbg.log.Debug($"Skipping store {l}\\{n}: {ex.Message}");
                        continue;
                    }
                    res.AddRange(s.Certificates.Where(c => new[] { c.Subject, c.Issuer, c.Thumbprint, c.SerialNumber }
                        .Any(f => f.Contains(text, StringComparison.OrdinalIgnoreCase))).Select(c => new WindowsCertificate(c)));
                }
            }
            return res;
        }
    }

    public static class CertExtensions
    {
        /// <summary>The URIs in the CRL Distribution Points extension; none without one.</summary>
        public static IEnumerable<Uri> Crls(this X509Certificate2 cert)
        {
            var ext = cert.Extensions["2.5.29.31"];
            if (ext == null)
                return Enumerable.Empty<Uri>();
            // DistributionPoint [0] distributionPoint, then [0] fullName, then [6] URI names.
            var distributionPoints = ContextChildren(AsnObject.Decode(ext.RawData).Children, 0);
            var fullNames = ContextChildren(distributionPoints, 0);
            var uris = ContextChildren(fullNames, 6);
            return uris.Select(u => new Uri(Encoding.ASCII.GetString(u.Content))).ToList();
        }

        /// <summary>The children of the nodes that carry the context-specific tag [tag].</summary>
        private static IEnumerable<AsnObject> ContextChildren(IEnumerable<AsnObject> nodes, int tag)
        {
            return nodes.SelectMany(o => o.Children).Where(c => c.Class == TagClass.ContextSpecific && c.TagNumber == tag);
        }
    }
}
