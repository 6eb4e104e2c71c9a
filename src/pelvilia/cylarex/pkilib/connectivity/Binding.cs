using System;
using System.Collections.Generic;
using System.Linq;

namespace pelvilia.cylarex.pkilib.connectivity
{
    /// <summary>A protocol ("tcp", "udp", "np") and port or pipe on a host.</summary>
    public class Binding
    {
        /// <summary>What the binding serves, e.g. "LDAP" or an RPC interface name.</summary>
        public string Name { get; set; }
        public string Hostname { get; set; }
        public string Protocol { get; set; }
        /// <summary>The port; for "np" the SMB port the pipe is reached through.</summary>
        public int Port { get; set; }
        /// <summary>The pipe name of an "np" binding.</summary>
        public string PipeName { get; set; }

        public override string ToString() => $"{Protocol}/{PipeName ?? Port.ToString()}" + (Name == null ? "" : $" ({Name})");
    }

    /// <summary>A service endpoint reachable through one or more bindings.</summary>
    public interface IServiceInterface
    {
        string Name { get; }
        IEnumerable<Binding> Bindings { get; }
    }

    /// <summary>A service with fixed bindings.</summary>
    public class ServiceInterface : IServiceInterface
    {
        public string Name { get; set; }
        public IEnumerable<Binding> Bindings { get; set; } = new Binding[0];
    }

    /// <summary>An RPC interface; its bindings come from the endpoint mapper.</summary>
    public class RpcServiceInterface : ServiceInterface
    {
        public Guid Uuid { get; set; }
        public Version Version { get; set; }
    }

    /// <summary>The fixed ports and pipes, and the RPC interfaces, of well-known Windows servers.</summary>
    public static class WellKnownServices
    {
        public class Service
        {
            public IEnumerable<RpcServiceInterface> RpcInterfaces { get; set; }
            public IEnumerable<IServiceInterface> StaticInterfaces { get; set; }
        }

        /// <summary>A service from its name and endpoints such as "tcp/389 udp/389" or "np/lsarpc".</summary>
        static ServiceInterface S(string name, string eps) => new ServiceInterface
        {
            Name = name,
            Bindings = eps.Split(' ').Select(e => e.Split('/')).Select(p => p[0] == "np"
                ? new Binding { Name = name, Protocol = "np", Port = 445, PipeName = p[1] }
                : new Binding { Name = name, Protocol = p[0], Port = int.Parse(p[1]) }).ToArray()
        };

        static RpcServiceInterface R(string name, string uuid, int major, int minor) =>
            new RpcServiceInterface { Name = name, Uuid = Guid.Parse(uuid), Version = new Version(major, minor) };

        /// <summary>A domain controller (MS-ADTS, MS-DRSR, MS-LSAD, MS-NRPC, MS-SAMR).</summary>
        public static Service ActiveDirectory => new Service
        {
            StaticInterfaces = new IServiceInterface[]
            {
                S("LDAP", "tcp/389 udp/389"), S("LDAPS", "tcp/636"),
                S("Global Catalog", "tcp/3268"), S("Global Catalog SSL", "tcp/3269"),
                S("Kerberos", "tcp/88 udp/88"), S("Kerberos password change", "tcp/464 udp/464"),
                S("DNS", "tcp/53 udp/53"), S("SMB", "tcp/445"), Windows.RpcEpm,
                S("NetBIOS name service", "udp/137"), S("NetBIOS datagram", "udp/138"),
                S("NetBIOS session", "tcp/139"), S("Time (NTP)", "udp/123"),
                S("AD Web Services", "tcp/9389"),
                S("LSA pipe", "np/lsarpc"), S("Netlogon pipe", "np/netlogon"), S("SAM pipe", "np/samr"),
            },
            RpcInterfaces = new[]
            {
                R("drsuapi", "e3514235-4b06-11d1-ab04-00c04fc2dcd2", 4, 0),
                R("lsarpc", "12345778-1234-abcd-ef00-0123456789ab", 0, 0),
                R("netlogon", "12345678-1234-abcd-ef00-01234567cffb", 1, 0),
                R("samr", "12345778-1234-abcd-ef00-0123456789ac", 1, 0),
            }
        };

        /// <summary>A certification authority (MS-ICPR, MS-CSRA).</summary>
        public static Service Adcs => new Service
        {
            StaticInterfaces = new IServiceInterface[] { Windows.RpcEpm, S("SMB", "tcp/445"), S("Certificate request pipe", "np/cert") },
            RpcInterfaces = new[]
            {
                R("ICertPassage", "91ae6020-9e3c-11cf-8d7c-00aa00c091be", 0, 0),
                R("ICertAdminD", "d99e6e71-fc88-11d0-b498-00a0c90312f3", 0, 0),
            }
        };

        public static class Windows
        {
            /// <summary>The RPC endpoint mapper.</summary>
            public static IServiceInterface RpcEpm => S("RPC endpoint mapper", "tcp/135");
        }
    }
}
