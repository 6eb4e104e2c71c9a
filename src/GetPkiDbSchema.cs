/*
 * Writes the schema of a CA's ADCS database as returned by AdcsQuery.GetSchema, one object per
 * entry. The config string is taken from the parameter or pipeline, else from the local CA, else
 * from AD. The command terminates if no string is found or if its shape is wrong.
 */
using System.Management.Automation;
using pkilib = pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.common;
using System;
using System.Text.RegularExpressions;
using pelvilia.cylarex.pkilib.adcs;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiDbSchema")]
    [Alias("zpschema")]
    public class GetPkiDbSchema : PSCmdlet
    {
        private bool _extraVerbose = false;
        private PsLogHandler l;
        public GetPkiDbSchema()
        {
            l = new PsLogHandler(this);
        }
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string ConfigString { get; set; } = null;
        [Parameter(Mandatory = false, HelpMessage = "Debug output")]
        public SwitchParameter ExtraVerbose
        {
            get { return _extraVerbose; }
            set { _extraVerbose = value; }
        }

        protected override void BeginProcessing()
        {
            Dbg.log = l;
            if (ExtraVerbose)
                l.Level = pkilib.common.LogLevel.trace;
            base.BeginProcessing();
        }

        protected override void ProcessRecord()
        {
            pkilib.PkiManager pm = pkilib.PkiManager.GetManager();
            string cs = ConfigString;
            if (string.IsNullOrWhiteSpace(cs))
            {
                cs = pm.GetLocalAdcsConfigString();
            }
            if (string.IsNullOrWhiteSpace(cs))
                cs = pm.GetAdcsConfigString();
            if (string.IsNullOrWhiteSpace(cs))
                l.ErrTerminate("No config string given, and no local or AD CAs could be found.");
            if (string.IsNullOrWhiteSpace(ConfigString))
                l.Warn("No Config string supplied. Connecting to " + cs);
            // Requires the host\CAname shape: 'ca01\Issuing CA' passes, while a string without a
            // backslash fails.
            if (string.IsNullOrEmpty(cs) || !Regex.IsMatch(cs, @"^[a-zA-Z0-9]+[a-zA-Z0-9\-_.]+\\[a-zA-Z0-9 .\-_]+$"))
            {
                l.ErrArgumentTerminate("Config String invalid: " + cs);
            }
            l.Debug("Connecting to " + cs);
            AdcsQuery q = new AdcsQuery(cs);
            // No table is selected, so GetSchema runs on the AdcsQuery as constructed. The true
            // argument writes each entry as its own object.
            WriteObject(q.GetSchema(), true);
        }
    }
}
