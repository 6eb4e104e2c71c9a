using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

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
        public WindowsCertificate(X509Certificate2 cert) { XCertificate = cert; }
        public X509Certificate2 XCertificate { get; }

        /// <summary>
        /// Certificates whose subject, issuer, thumbprint or serial contains text, in the given
        /// store, or in every location and store name when both are null.
        /// </summary>
        public static IEnumerable<ICertificate> FindCertificate(string text, StoreLocation? location = null, StoreName? store = null) => throw new NotImplementedException();
    }

    public static class CertExtensions
    {
        /// <summary>The URIs in the CRL Distribution Points extension; none without one.</summary>
        public static IEnumerable<Uri> Crls(this X509Certificate2 cert) => throw new NotImplementedException();
    }
}
