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

        public override string ToString()
        {
            string target;
            if (PipeName != null)
                target = PipeName;
            else
                target = Port.ToString();
            string text = $"{Protocol}/{target}";
            if (Name != null)
                text += $" ({Name})";
            return text;
        }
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
        static ServiceInterface StaticService(string name, string eps)
        {
            var bindings = new List<Binding>();
            foreach (string endpoint in eps.Split(' '))
            {
                string[] parts = endpoint.Split('/');
                // A pipe is reached through the SMB port.
                if (parts[0] == "np")
                    bindings.Add(new Binding { Name = name, Protocol = "np", Port = 445, PipeName = parts[1] });
                else
                    bindings.Add(new Binding { Name = name, Protocol = parts[0], Port = int.Parse(parts[1]) });
            }
            return new ServiceInterface { Name = name, Bindings = bindings.ToArray() };
        }

        /// <summary>An RPC interface from its name, uuid and major.minor version.</summary>
        static RpcServiceInterface RpcInterface(string name, string uuid, int major, int minor)
        {
            return new RpcServiceInterface { Name = name, Uuid = Guid.Parse(uuid), Version = new Version(major, minor) };
        }

        /// <summary>A domain controller (MS-ADTS, MS-DRSR, MS-LSAD, MS-NRPC, MS-SAMR).</summary>
        public static Service ActiveDirectory
        {
            get
            {
                return new Service
                {
                    StaticInterfaces = new IServiceInterface[]
                    {
                        StaticService("LDAP", "tcp/389 udp/389"),
                        StaticService("LDAPS", "tcp/636"),
                        StaticService("Global Catalog", "tcp/3268"),
                        StaticService("Global Catalog SSL", "tcp/3269"),
                        StaticService("Kerberos", "tcp/88 udp/88"),
                        StaticService("Kerberos password change", "tcp/464 udp/464"),
                        StaticService("DNS", "tcp/53 udp/53"),
                        StaticService("SMB", "tcp/445"),
                        Windows.RpcEpm,
                        StaticService("NetBIOS name service", "udp/137"),
                        StaticService("NetBIOS datagram", "udp/138"),
                        StaticService("NetBIOS session", "tcp/139"),
                        StaticService("Time (NTP)", "udp/123"),
                        StaticService("AD Web Services", "tcp/9389"),
                        StaticService("LSA pipe", "np/lsarpc"),
                        StaticService("Netlogon pipe", "np/netlogon"),
                        StaticService("SAM pipe", "np/samr"),
                    },
                    RpcInterfaces = new[]
                    {
                        RpcInterface("drsuapi", "e3514235-4b06-11d1-ab04-00c04fc2dcd2", 4, 0),
                        RpcInterface("lsarpc", "12345778-1234-abcd-ef00-0123456789ab", 0, 0),
                        RpcInterface("netlogon", "12345678-1234-abcd-ef00-01234567cffb", 1, 0),
                        RpcInterface("samr", "12345778-1234-abcd-ef00-0123456789ac", 1, 0),
                    }
                };
            }
        }

        /// <summary>A certification authority (MS-ICPR, MS-CSRA).</summary>
        public static Service Adcs
        {
            get
            {
                return new Service
                {
                    StaticInterfaces = new IServiceInterface[]
                    {
                        Windows.RpcEpm,
                        StaticService("SMB", "tcp/445"),
                        StaticService("Certificate request pipe", "np/cert"),
                    },
                    RpcInterfaces = new[]
                    {
                        RpcInterface("ICertPassage", "91ae6020-9e3c-11cf-8d7c-00aa00c091be", 0, 0),
                        RpcInterface("ICertAdminD", "d99e6e71-fc88-11d0-b498-00a0c90312f3", 0, 0),
                    }
                };
            }
        }

        public static class Windows
        {
            /// <summary>The RPC endpoint mapper.</summary>
            public static IServiceInterface RpcEpm => StaticService("RPC endpoint mapper", "tcp/135");
        }
    }
}
