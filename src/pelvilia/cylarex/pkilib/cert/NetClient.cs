/*
 * Opens a TCP connection to the URI's host on the given port and runs a TLS client handshake with
 * that host as the server name. The validation callback fills a SecurityOptions during the
 * handshake, and Connect then adds the negotiated protocol and cipher suite. Because the callback
 * records the policy errors first, the catch filter can tell certificate rejections apart from
 * other handshake failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A TLS client that reports what the handshake negotiated.</summary>
    public class NetClient
    {
        readonly Uri uri;
        readonly uint port;

        public NetClient(Uri uri, uint port)
        {
            this.uri = uri;
            this.port = port;
        }

        /// <summary>
        /// When false, the callback accepts any certificate but still records its errors.
        /// </summary>
        public bool ValidateChain { get; set; } = true;

        /// <summary>
        /// Runs a TLS handshake with the host (SNI = host); fails when ValidateChain is set and the
        /// server's certificate does not validate.
        /// </summary>
        public SecurityOptions Connect()
        {
            Dbg.log.Debug($"TLS handshake with {uri.Host}:{port}, validate: {ValidateChain}");
            // Only the URI's host is used; the port comes from the constructor.
            using var tcp = new TcpClient(uri.Host, (int)port);
            var res = new SecurityOptions();
            using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, chain, errors) =>
            {
                // Stored before accepting or rejecting, so the result and the catch filter see
                // them either way.
                res.PolicyErrors = errors;
                res.ValidationPassed = errors == SslPolicyErrors.None;
                IEnumerable<X509Certificate> certs;
                // Prefer the built chain, leaf first; otherwise the bare leaf; otherwise an empty
                // list.
                if (chain != null)
                    certs = chain.ChainElements.Select(e => e.Certificate);
                else if (cert != null)
                    certs = new[] { cert };
                else
                    certs = Enumerable.Empty<X509Certificate>();
                // Each certificate is copied from its raw DER into a new X509Certificate2.
                res.ServerCerts = certs.Select(c => new WindowsCertificate(X509CertificateLoader.LoadCertificate(c.GetRawCertData()))).ToList();
                // For example, a name mismatch with ValidateChain false returns true: the
                // handshake goes on and ValidationPassed stays false.
                return res.ValidationPassed || !ValidateChain;
            });
            try
            {
                ssl.AuthenticateAsClient(uri.Host);
            }
            catch (AuthenticationException ex) when (ValidateChain && res.PolicyErrors != SslPolicyErrors.None)
            {
                // Only certificate rejections are rewrapped with their error flags; other
                // authentication failures propagate unchanged.
                throw new AuthenticationException($"The server certificate of {uri.Host}:{port} failed validation: {res.PolicyErrors}", ex);
            }
            res.Protocol = ssl.SslProtocol;
            res.CipherSuite = ssl.NegotiatedCipherSuite;
            return res;
        }

        /// <summary>What the handshake negotiated and how the server's certificate fared.</summary>
        public class SecurityOptions
        {
            public SslProtocols Protocol { get; set; }
            public TlsCipherSuite CipherSuite { get; set; }
            public bool ValidationPassed { get; set; }
            public SslPolicyErrors PolicyErrors { get; set; }
            /// <summary>The server's certificate chain, leaf first.</summary>
            public IEnumerable<ICertificate> ServerCerts { get; set; }
        }
    }
}
