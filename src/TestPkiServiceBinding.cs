/*
 * Runs connection tests against service bindings. Each pipeline record queues one test task per
 * binding, and EndProcessing waits for all of them at once and passes the results to Write. A
 * Computer value, when given, replaces each binding's own Hostname as the target.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.connectivity;
using System.Threading.Tasks;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsDiagnostic.Test, "ZPkiServiceBinding", DefaultParameterSetName = "MultipleBindings")]
    [OutputType(typeof(ConnectTestResult))]
    public class TestPkiServiceBinding : BasePsCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Test single binding", ParameterSetName = "SingleBinding", ValueFromPipeline = true)]
        public Binding Binding { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Test multiple bindings", ParameterSetName = "MultipleBindings", ValueFromPipeline = true)]
        public Binding[] Bindings { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Computer to try connecting to. Required if Bindings do not have a hostname set. Overrides value from Binding.", ParameterSetName = "SingleBinding")]
        [Parameter(Mandatory = false, HelpMessage = "Computer to try connecting to. Required if Bindings do not have a hostname set. Overrides value from Binding.", ParameterSetName = "MultipleBindings")]
        public string Computer { get; set; }

        protected override void ProcessRecord()
        {
            if (ParameterSetName == "SingleBinding")
            {
                // Lacking both a Hostname and Computer only logs an error; processing continues to
                // the task below.
                if(string.IsNullOrWhiteSpace(Binding.Hostname) && string.IsNullOrWhiteSpace(Computer)) Dbg.log.Err("Binding does not have hostname set, and parameter Computer was not set.");
                string comp = Computer;
                if (string.IsNullOrWhiteSpace(comp)) comp = Binding.Hostname;

                // The task is kept rather than awaited, so bindings from every pipeline record are
                // waited on together in EndProcessing.
                tasks.Add(ConnectivityTester.TestServiceBindingAsync(comp, Binding, 5000));
            }
            else if(ParameterSetName == "MultipleBindings")
            {
                foreach(Binding b in Bindings)
                {
                    if (string.IsNullOrWhiteSpace(b.Hostname) && string.IsNullOrWhiteSpace(Computer)) Dbg.log.Err("Binding does not have hostname set, and parameter Computer was not set.");
                    string comp = Computer;
                    if (string.IsNullOrWhiteSpace(comp)) comp = b.Hostname;

                    tasks.Add(ConnectivityTester.TestServiceBindingAsync(comp, b, 5000));
                }
            }
        }

        /// <summary>
        /// Collects every queued test across ProcessRecord calls; EndProcessing reads it once all
        /// input has arrived.
        /// </summary>
        List<Task<ConnectTestResult>> tasks = new List<Task<ConnectTestResult>>();

        protected override void EndProcessing()
        {
            Dbg.log.Debug("Starting tests..");

            // Task.WhenAll gives the results as one array in the order the tasks were added.
            // GetResult blocks until every test finishes and rethrows a test's exception if one
            // failed.
            Write(() => Task.WhenAll(tasks).GetAwaiter().GetResult(), true);

            base.EndProcessing();
        }
    }
}
