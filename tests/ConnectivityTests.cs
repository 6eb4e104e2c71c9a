/*
 * Checks the ActiveDirectory port list from Get-ZPkiServiceBindings under its protocol switches,
 * the extra ports added by an endpoint-mapper query to a local server, and how
 * Test-ZPkiServiceBinding reports reachable, unreachable and host-less bindings.
 */
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    public class ConnectivityTests
    {
        /// <summary>
        /// Keeps only the output objects, as strings; any errors and warnings from the run are
        /// dropped.
        /// </summary>
        static string[] Lines(string script) => Ps.Run(script).Out.Select(o => o.ToString()).ToArray();
        const string Ad = "Get-ZPkiServiceBindings -ServiceName ActiveDirectory";

        [Fact]
        public void ServiceBindingsFollowProtocolSwitches()
        {
            var tcp = Lines(Ad);
            Assert.Contains("tcp/389 (LDAP)", tcp);
            Assert.Contains("tcp/135 (RPC endpoint mapper)", tcp);
            Assert.All(tcp, b => Assert.StartsWith("tcp/", b));
            var udp = Lines(Ad + " -IncludeUdpPorts");
            Assert.Contains("udp/88 (Kerberos)", udp);
            // Assert.Equal compares whole sequences, so adding UDP must leave the TCP entries
            // unchanged and in the same order.
            Assert.Equal(tcp, udp.Where(b => b.StartsWith("tcp/")));
            var np = Lines(Ad + " -NoTcpPorts -IncludeNamedPipes");
            Assert.Contains("np/lsarpc (LSA pipe)", np);
            Assert.All(np, b => Assert.StartsWith("np/", b));
        }

        [Fact]
        public void EpmQueryAddsListeningRpcPortsOnlyWhenServerAnswers()
        {
            // Only objects with a Hostname pass the filter, and each is printed as "Name Port" for
            // splitting below.
            var r = Ps.Run(Ad + " -IncludeRpcPorts -QueryRpcServer 127.0.0.1 | ? Hostname | % { \"$($_.Name) $($_.Port)\" }");
            Assert.Empty(r.Errors);
            var rpc = r.Out.Select(o => o.ToString().Split(' ')).ToArray();
            foreach (var name in new[] { "drsuapi", "lsarpc", "netlogon" })
                Assert.Contains(rpc, p => p[0] == name);
            // Connect throws when nothing listens, so every reported RPC port must accept a TCP
            // connection.
            foreach (var p in rpc)
                using (var c = new TcpClient()) c.Connect("127.0.0.1", int.Parse(p[1]));
            Assert.Equal(Lines(Ad), Lines(Ad + " -IncludeRpcPorts -QueryRpcServer 127.0.0.2"));
        }

        [Fact]
        public void BindingTestReportsSuccessFailureAndMissingHost()
        {
            var res = Lines(Ad + " -IncludeUdpPorts -IncludeRpcPorts -QueryRpcServer 127.0.0.1 | Test-ZPkiServiceBinding -Computer 127.0.0.1 | % { \"$($_.Binding) $($_.Result)\" }");
            foreach (var ok in new[] { "tcp/389 (LDAP)", "tcp/88 (Kerberos)", "tcp/445 (SMB)", "tcp/135 (RPC endpoint mapper)" })
                Assert.Contains(ok + " Success", res);
            Assert.Contains("tcp/9389 (AD Web Services) Failed", res);
            Assert.Contains("udp/123 (Time (NTP)) Failed", res);
            // With no hostname and no -Computer, the cmdlet must write an error and still output
            // exactly one Failed result.
            var r = Ps.Run("Test-ZPkiServiceBinding -Binding ([pelvilia.cylarex.pkilib.connectivity.Binding]@{ Protocol = 'tcp'; Port = 389 }) | % { \"$($_.Result) $($_.Error)\" }");
            Assert.Contains(r.Errors, e => e.Contains("Binding does not have hostname set"));
            Assert.Equal("Failed No host to connect to", r.Text);
        }
    }
}
