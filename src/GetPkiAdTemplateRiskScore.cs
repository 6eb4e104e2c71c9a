/*
 * Scores certificate templates read from Active Directory and writes one result per template.
 * Unlike the other commands it derives from PSCmdlet directly and sets up its own logging. The
 * constructor creates the log handler, and BeginProcessing configures the PKI manager's connection
 * target. ProcessRecord then fetches templates and passes each one to a CertTemplateRiskScore
 * built on the manager's AD discovery, turning failures other than pipeline shutdown into
 * warnings.
 */
using System;
using System.Management.Automation;
using System.Collections;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.adcs;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdTemplateRiskScore")]
    [OutputType(typeof(ICertTemplate[]))]
    public class GetPkiAdTemplateRiskScore : PSCmdlet
    {
        private PsLogHandler l;

        [Parameter(Mandatory = false, HelpMessage = "Find template by Name")]
        public String Name { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Connect to specified domain instead of current user/local computer's domain.")]
        public String Domain { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Connect to specific domain controller. This takes precedence over both Domain and UserDomain parameter settings.")]
        public String DomainController { get; set; }

        private Boolean _userDomain = false;
        [Parameter(Mandatory = false, HelpMessage = "If not set/false, connect to computer's domain. If true, connect to current user's domain.")]
        public SwitchParameter UserDomain {
            get { return _userDomain; }
            set { _userDomain = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Use RPC interface for querying. If false/not set, use ADWS (default)")]
        public SwitchParameter Rpc { get; set; }

        private Boolean _extraVerbose = false;
        [Parameter(Mandatory = false, HelpMessage = "Debug output")]
        public SwitchParameter ExtraVerbose {
            get { return _extraVerbose; }
            set { _extraVerbose = value; }
        }

        /// <summary>
        /// Set in BeginProcessing and used in ProcessRecord, so ProcessRecord depends on
        /// BeginProcessing having run first.
        /// </summary>
        private pelvilia.cylarex.pkilib.PkiManager pm;

        public GetPkiAdTemplateRiskScore() : base()
        {
            l = new PsLogHandler(this);
        }

        protected override void BeginProcessing()
        {
            // Points the library's Dbg logger at this cmdlet's handler; the same assignment is
            // repeated in ProcessRecord.
            Dbg.log = l;
            if (ExtraVerbose) l.Level = LogLevel.debug;
            pm = pelvilia.cylarex.pkilib.PkiManager.GetManager();
            pm.UseAdRpc = Rpc;
            // Resets all three target settings before choosing, so only one selection ends up set
            // on the manager. DomainController wins over Domain, which wins over UserDomain; for
            // example, with both Domain and DomainController given, pm.Domain stays null.
            pm.UserDomain = false;
            pm.Domain = null;
            pm.DomainController = null;
            if (!String.IsNullOrWhiteSpace(DomainController)) pm.DomainController = DomainController;
            else if(!String.IsNullOrWhiteSpace(Domain)) pm.Domain = Domain;
            else pm.UserDomain = UserDomain;

            base.BeginProcessing();
        }

        protected override void ProcessRecord()
        {
            Dbg.log = l;
            var processor = new CertTemplateRiskScore(pm.GetAdDiscovery());
            try
            {
                IEnumerable<ICertTemplate> templates = null;
                if (!String.IsNullOrWhiteSpace(Name))
                {
                    templates = pm.GetTemplates(Name, true);
                }
                else
                {
                    // An unset or whitespace-only Name fetches templates with an empty string.
                    templates = pm.GetTemplates("", true);
                }
                foreach (var t in templates) WriteObject(processor.ProcessTemplate(t));
            }
            catch (PipelineClosedException pce) { throw pce; }
            catch (PipelineStoppedException pse) { throw pse; }
            catch (Exception e)
            {
                // Any other error ends this record with a warning rather than a terminating error,
                // and templates already written stay in the output.
                l.ExceptionWarn(e, $"Error getting AD templates: {e.Message}");
            }
        }
    }
}
