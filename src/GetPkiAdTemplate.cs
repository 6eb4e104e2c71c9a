/*
 * Finds certificate templates in AD and writes them to the pipeline, one object per template.
 * BeginProcessing sets up logging and points the PkiManager at a domain. ProcessRecord asks the
 * manager for templates by name or, when only an OID is given, fetches them all and matches the
 * OID itself. FilterPublishedBy narrows any of these results to one CA, and the publishing-CA
 * lists needed for that are requested automatically.
 */
using pkilib = pelvilia.cylarex.pkilib;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using System;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdTemplate")]
    [Alias("gzptpl")]
    [OutputType(typeof(pkilib.cert.ICertTemplate[]))]
    public class GetPkiAdTemplate : PSCmdlet
    {
        private PsLogHandler l;
        public GetPkiAdTemplate()
        {
            l = new PsLogHandler(this);
        }

        [Parameter(Mandatory = false, HelpMessage = "Find template by OID")]
        public string Oid { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Find template by Name")]
        public string Name { get; set; }
        private bool _includePubl = false;
        [Parameter(Mandatory = false, HelpMessage = "Include list of CAs each template is published on")]
        public SwitchParameter IncludePublishingCAs
        {
            get { return _includePubl; }
            set { _includePubl = value; }
        }
        [Parameter(Mandatory = false, HelpMessage = "Find template published on a specific CA")]
        public string PublishedBy { get; set; }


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
            // Points library logging at this cmdlet. ProcessRecord repeats this because other
            // commands in the same pipeline assign Dbg.log too, and the last assignment wins.
            Dbg.log = l;
            if (ExtraVerbose)
                l.Level = pkilib.common.LogLevel.trace;
            pm = pkilib.PkiManager.GetManager();
            // Clearing all three before setting one gives DomainController precedence over Domain,
            // and Domain precedence over UserDomain.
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
            // Name is checked before Oid, so when both are given Oid is ignored. PublishedBy keeps
            // the templates the named CA publishes.
            Dbg.log = l;
            // PublishedBy alone forces the CA lists to be fetched, since FilterPublishedBy reads
            // PublishingCAs. For example, PublishedBy set without IncludePublishingCAs still gives
            // pub = true.
            bool pub = _includePubl || !string.IsNullOrWhiteSpace(PublishedBy);
            try {
                if (!string.IsNullOrWhiteSpace(Name)) {
                    // The name lookup is done by GetTemplates itself, and the result is enumerated
                    // into one pipeline object per template.
                    WriteObject(FilterPublishedBy(pm.GetTemplates(Name, pub)), true);
                    return;
                } else if (!string.IsNullOrWhiteSpace(Oid)) {
                    var o = new Oid(Oid);
                    // The empty name passed to GetTemplates fetches every template. The OID match
                    // is then done here on the Value strings, skipping templates that have no OID.
                    WriteObject(FilterPublishedBy(pm.GetTemplates("", pub)).Where(t => t.TemplateOid != null && t.TemplateOid.Value == o.Value), true);
                    return;
                } else {
                    WriteObject(FilterPublishedBy(pm.GetTemplates("", pub)), true);
                    return;
                }

            } catch (PipelineStoppedException) {
                throw;
            } catch (Exception ex) {
                // Errors, including a malformed OID, are reported as warnings and produce no
                // output; a stopped pipeline still ends the command.
                l.ExceptionWarn(ex, "Error getting AD templates: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the templates that the CA named by PublishedBy publishes; all of them when it is not set.
        /// </summary>
        private IEnumerable<pkilib.cert.ICertTemplate> FilterPublishedBy(IEnumerable<pkilib.cert.ICertTemplate> templates)
        {
            if (string.IsNullOrWhiteSpace(PublishedBy))
                return templates;
            // Matches the CA name exactly but case-insensitively against each template's
            // PublishingCAs, so 'ca01' matches 'CA01' but not 'CA01.corp'.
            return templates.Where(t => t.PublishingCAs.Contains(PublishedBy, StringComparer.OrdinalIgnoreCase));
        }

    }
}
