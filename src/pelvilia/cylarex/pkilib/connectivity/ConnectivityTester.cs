using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.connectivity
{
    /// <summary>The outcome of one connection test.</summary>
    public class ConnectTestResult
    {
        /// <summary>Timeout: nothing answered in time (for udp the port may still be open).</summary>
        public enum TestResult { Success, Failed, Timeout }
        public string Host { get; set; }
        public Binding Binding { get; set; }
        public TestResult Result { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Tests whether a binding can be reached on a host.</summary>
    public static class ConnectivityTester
    {
        /// <summary>
        /// tcp: connects; np: connects to the host's SMB port; udp: sends a datagram and waits for
        /// an answer, where a refusal (ICMP port unreachable) fails.
        /// </summary>
        public static async Task<ConnectTestResult> TestServiceBindingAsync(string host, Binding binding, uint timeout)
        {
            // Logged before the first await: the cmdlet's log handler must be called on its thread.
            Dbg.log.Debug("Testing {0} on {1}", binding, host);
            var r = new ConnectTestResult { Host = host, Binding = binding, Result = ConnectTestResult.TestResult.Failed };
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout));
            try
            {
                if (string.IsNullOrWhiteSpace(host))
                    throw new ArgumentException("No host to connect to");
                if (binding.Protocol == "udp")
                {
                    using var u = new UdpClient();
                    u.Connect(host, binding.Port);
                    await u.SendAsync(new byte[1], cts.Token);
                    await u.ReceiveAsync(cts.Token);
                }
                else if (binding.Protocol == "tcp" || binding.Protocol == "np")
                {
                    using var t = new TcpClient();
                    await t.ConnectAsync(host, binding.Protocol == "np" ? 445 : binding.Port, cts.Token);
                }
                else
                    throw new NotSupportedException("Unknown protocol " + binding.Protocol);
                r.Result = ConnectTestResult.TestResult.Success;
            }
            catch (OperationCanceledException)
            {
                r.Result = ConnectTestResult.TestResult.Timeout;
                r.Error = $"No answer within {timeout} ms";
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
            }
            return r;
        }
    }
}
