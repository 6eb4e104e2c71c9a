/*
 * Writes the CA config strings found through AD discovery to the pipeline, one string per output
 * object. BeginProcessing sets up logging and tells the PkiManager which domain to search.
 * ProcessRecord then runs the discovery with those settings. Failures become warnings with no
 * output, except a stopped pipeline, which still ends the command.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using System;
using System.Net.Sockets;
#pragma warning disable CS1591

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdCasConfigString")]
    [Alias("Get-ZPkiConfigStrings", "gzpconfig")]
    [OutputType(typeof(string[]))]
    public class GetPkiAdCasConfigString : PSCmdlet
    {
        private PsLogHandler l;
        public GetPkiAdCasConfigString()
        {
            l = new PsLogHandler(this);
        }
        private bool _userDomain = false;
        private bool _extraVerbose = false;
        private pkilib.PkiManager pm;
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

        protected override void BeginProcessing()
        {
            // Routes library log output through this cmdlet's handler. ProcessRecord sets it again
            // because other commands in the same pipeline assign Dbg.log in their own
            // BeginProcessing.
            Dbg.log = l;
            if (ExtraVerbose)
                l.Level = pkilib.common.LogLevel.trace;
            pm = pkilib.PkiManager.GetManager();
            // All three targets are cleared first so that only the one picked below is set.
            // DomainController wins over Domain, which wins over UserDomain, so with both Domain
            // and DomainController given only the controller is used.
            pm.UserDomain = false;
            pm.Domain = null;
            pm.DomainController = null;
            if (!string.IsNullOrWhiteSpace(DomainController))
                pm.DomainController = DomainController;
            else if (!string.IsNullOrWhiteSpace(Domain))
                pm.Domain = Domain;
            else
                pm.UserDomain = UserDomain;
            base.BeginProcessing();
        }

        protected override void ProcessRecord()
        {
            Dbg.log = l;
            try
            {
                // The true argument enumerates the returned collection, so each config string
                // becomes a separate pipeline object.
                WriteObject(pm.GetAdDiscovery(true).getAdCasConfigString(), true);
            }
            catch (PipelineStoppedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                l.ExceptionWarn(ex, "Error getting CA config strings: " + ex.Message);
            }
        }

    }
}
