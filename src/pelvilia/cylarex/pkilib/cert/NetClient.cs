using System;
using System.Collections.Generic;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A TLS client that reports what the handshake negotiated.</summary>
    public class NetClient
    {
        public NetClient(Uri uri, uint port) { }
        public bool ValidateChain { get; set; } = true;
        public SecurityOptions Connect() => throw new NotImplementedException();

        public class SecurityOptions
        {
            public IEnumerable<ICertificate> ServerCerts { get; set; }
        }
    }
}
