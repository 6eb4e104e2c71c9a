/*
 * Writes the last row of one ADCS database table for a CA named by a config string. The string
 * comes from the parameter or pipeline, else from the local CA, else from an AD lookup in the
 * domain chosen by the domain parameters. The command terminates if no string is found or if it
 * has the wrong shape. Unlike the AD template and config-string cmdlets, this one sets the domain
 * on the PkiManager in every ProcessRecord call.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using pkilib = pelvilia.cylarex.pkilib;
using System;
using pelvilia.cylarex.pkilib.adcs;
using System.Text.RegularExpressions;

namespace pelvilia.cylarex.pkiclient.ps.commands
{

    [Cmdlet(VerbsCommon.Get,"ZPkiDbLastRowId")]
    public class GetPkiDbLastRowId : PSCmdlet
    {
        private bool _userDomain = false;
        private bool _extraVerbose = false;
        private PsLogHandler l;
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string ConfigString { get; set; } = null;

        [Parameter(Mandatory = false, HelpMessage = "Connect to specified domain instead of current user/local computer's domain.")]
        public string Domain { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Connect to specific domain controller. This takes precedence over both Domain and UserDomain parameter settings.")]
        public string DomainController { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "If not set/false, connect to computer's domain. If true, connect to current user's domain.")]
        public SwitchParameter UserDomain
        {
            get { return _userDomain; }
            set { _userDomain = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Debug output")]
        public SwitchParameter ExtraVerbose
        {
            get { return _extraVerbose; }
            set { _extraVerbose = value; }
        }

        [Parameter(Mandatory = false,
            HelpMessage = "Database table to query. 'Cert', 'Ext', 'Attr', and 'Crl' are valid values.")]
        [ValidateSet("Cert", "Ext", "Attr", "Crl")]
        public string Table { get; set; } = "Cert";

        public GetPkiDbLastRowId()
        {
            l = new PsLogHandler(this);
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
            // The AD fallback below looks for the CA in the domain these parameters name.
            pm.UserDomain = false;
            pm.Domain = null;
            pm.DomainController = null;
            if (!string.IsNullOrWhiteSpace(DomainController))
                pm.DomainController = DomainController;
            else if (!string.IsNullOrWhiteSpace(Domain))
                pm.Domain = Domain;
            else
                pm.UserDomain = UserDomain;
            string cs = ConfigString;
            // Falls back in order, local CA first and AD second, and whitespace counts as absent
            // at each step.
            if (string.IsNullOrWhiteSpace(cs))
            {
                cs = pm.GetLocalAdcsConfigString();
            }
            if(string.IsNullOrWhiteSpace(cs))
                cs = pm.GetAdcsConfigString();
            // ErrTerminate throws a terminating error, so nothing after it runs when both lookups
            // fail.
            if (string.IsNullOrWhiteSpace(cs))
                l.ErrTerminate("No config string given, and no local or AD CAs could be found.");
            // Warns only when the string was found automatically, so the user sees which CA was
            // chosen.
            if (string.IsNullOrWhiteSpace(ConfigString))
                l.Warn("No Config string supplied. Connecting to " + cs);
            // Expects host\CAname: a host of at least two characters starting with a letter or
            // digit, then a backslash, then a name that may contain spaces. 'ca01.corp.local\Corp
            // Issuing CA' passes, while 'a\CA' fails because its host is one character.
            if (string.IsNullOrEmpty(cs) || !Regex.IsMatch(cs, @"^[a-zA-Z0-9]+[a-zA-Z0-9\-_.]+\\[a-zA-Z0-9 .\-_]+$"))
            {
                l.ErrArgumentTerminate("Config String invalid: " + cs);
            }
            l.Debug("Connecting to " + cs);
            AdcsQuery q = new AdcsQuery(cs);
            // Table is limited to Cert, Ext, Attr or Crl by ValidateSet and defaults to Cert.
            q.SetTable(Table);
            WriteObject(q.GetLastRow());
        }
    }
}
