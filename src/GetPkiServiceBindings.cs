/*
 * Defines a cmdlet that lists the network bindings a service uses, filtered by protocol. Static
 * bindings come from WellKnownServices. With -IncludeRpcPorts in the QueryRpc set, it first checks
 * that the endpoint mapper on QueryRpcServer answers within Timeout and then adds the dynamic
 * bindings of the service's RPC interfaces ahead of the static ones. A collected binding is
 * written only if its protocol is np, tcp or udp and the matching switch allows it: TCP is
 * included unless -NoTcpPorts is given, while UDP and named pipes need explicit switches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.connectivity;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiServiceBindings", DefaultParameterSetName = dpset)]
    [OutputType(typeof(Binding))]
    public class GetPkiServiceBindings : BasePsCmdlet
    {

        /// <summary>
        /// These are the parameter set names. QueryRpc adds the RPC switch and makes QueryRpcServer
        /// mandatory.
        /// </summary>
        const string dpset = "default";
        const string rqset = "QueryRpc"; 

        [Parameter(Mandatory = true, 
            HelpMessage = "Return port set for given service",
            ParameterSetName = dpset)]
        [Parameter(Mandatory = true, 
            HelpMessage = "Return port set for given service",
            ParameterSetName = rqset)]
        [ValidateSet("ActiveDirectory")]
        public string ServiceName { get; set; }

        [Parameter(Mandatory = false, 
            HelpMessage = "Do not include TCP ports",
            ParameterSetName = rqset)]
        [Parameter(Mandatory = false, 
            HelpMessage = "Do not include TCP ports",
            ParameterSetName = dpset)]
        public SwitchParameter NoTcpPorts { get; set; }
        /// <summary>
        /// TCP is opt-out, unlike UDP, RPC and named pipes, which are opt-in.
        /// </summary>
        bool _inclTcp { get { return !NoTcpPorts; } }

        [Parameter(Mandatory = false,
            HelpMessage = "Include UDP ports",
            ParameterSetName = rqset)]
        [Parameter(Mandatory = false, 
            HelpMessage = "Include UDP ports",
            ParameterSetName = dpset)]
        public SwitchParameter IncludeUdpPorts { get; set; }
        bool _inclUdp { get { return IncludeUdpPorts.IsPresent && IncludeUdpPorts; } }

        [Parameter(Mandatory = false, 
            HelpMessage = "Query Endpoint mapper for ports used by RPC-based AD services",
            ParameterSetName = rqset)]
        public SwitchParameter IncludeRpcPorts { get; set; }
        bool _inclRpc { get { return IncludeRpcPorts.IsPresent && IncludeRpcPorts; } }

        [Parameter(Mandatory = true,
            HelpMessage = "Domain Controller to query for RPC ports",
            ParameterSetName = rqset)]
        public string QueryRpcServer { get; set; }

        /// <summary>
        /// This value is passed unchanged to the connectivity test and is 5000 ms when not bound.
        /// </summary>
        [Parameter(Mandatory = false, 
            HelpMessage = "Maximum time to wait for connection (milliseconds)",
            ParameterSetName = dpset)]
        [Parameter(Mandatory = false, 
            HelpMessage = "Maximum time to wait for connection (milliseconds)",
            ParameterSetName = rqset)]
        public uint Timeout { get; set; } = 5000;

        [Parameter(Mandatory = false, HelpMessage = "Include named pipes", ParameterSetName = rqset)]
        [Parameter(Mandatory = false, HelpMessage = "Include named pipes", ParameterSetName = dpset)]
        public SwitchParameter IncludeNamedPipes { get; set; }
        bool _inclNp { get { return IncludeNamedPipes.IsPresent && IncludeNamedPipes; } }

        protected override void ProcessRecord()
        {
            List<Binding> res = new List<Binding>();

            IEnumerable<IServiceInterface> staticInterfaces = null;
            IEnumerable<RpcServiceInterface> rpcInterfaces = null;

            // The service name selects both the RPC interfaces queried at the endpoint mapper and
            // the static bindings added afterwards.
            if (ServiceName == "ActiveDirectory")
            {
                rpcInterfaces = WellKnownServices.ActiveDirectory.RpcInterfaces;
                staticInterfaces = WellKnownServices.ActiveDirectory.StaticInterfaces;
            }
            else if (ServiceName == "Adcs")
            {
                rpcInterfaces = WellKnownServices.Adcs.RpcInterfaces;
                staticInterfaces = WellKnownServices.Adcs.StaticInterfaces;
            }
            // An empty QueryRpcServer is only logged; the connectivity test still runs with it.
            if (_inclRpc)
            {
                // Let's get a list of ports from the EPM
                // First check if we can talk to the server at all
                if (string.IsNullOrWhiteSpace(QueryRpcServer))
                    Dbg.log.Err("Empty QueryRpcServer");
                Dbg.log.Debug("Rpc ports requested. Querying server's endpoint mapper..");
                // Only the first endpoint-mapper binding is tested, and blocking on Result keeps
                // the work on the pipeline thread.
                var test = ConnectivityTester.TestServiceBindingAsync(QueryRpcServer, 
                    WellKnownServices.Windows.RpcEpm.Bindings.First(), Timeout);

                // If the test does not succeed, no RPC bindings are added and no error is written,
                // so the output holds only static bindings.
                if (test.Result.Result == ConnectTestResult.TestResult.Success)
                {
                    // kind of invoke the endpoint mapper request manuall 
                    Dbg.log.Debug("Got Epm response.");
                    // Dynamic bindings found for the RPC interfaces go into the list ahead of the
                    // static ones.
                    IEnumerable<RpcServiceInterface> epmRes = RpcEpMapperClient.QueryEpmWithInterface(QueryRpcServer, rpcInterfaces);
                    // Flattens each returned interface's bindings; for example, two interfaces
                    // with two bindings each add four entries.
                    foreach (Binding b in epmRes.SelectMany(si => si.Bindings))
                    {
                        res.Add(b);
                    }

                }
            }
            // no test for udp/np. 
            foreach (Binding b in staticInterfaces.SelectMany(si => si.Bindings))
                res.Add(b);

            // Respect the protocol/port flags the pased
            foreach(Binding b in res)
            {
                // A binding with any other protocol is dropped silently. A binding present in both
                // the dynamic and static lists is written once for each occurrence.
                if (b.Protocol == "np" && _inclNp)
                    WriteObject(b);
                else if (b.Protocol == "tcp" && _inclTcp)
                    WriteObject(b);
                else if (b.Protocol == "udp" && _inclUdp)
                    WriteObject(b);
            }
        }
    }
}
