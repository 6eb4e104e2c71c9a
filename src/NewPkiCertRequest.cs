/*
 * Creates a certificate request with a new key and writes it to the pipeline. When a template name
 * is given, it is looked up through AD discovery and must match exactly one template, and its
 * subject rule is checked against Subject and SANs. The parameters and the template are then
 * copied onto a request from PkiManager, and Generate builds it. Argument problems found there end
 * the command as argument errors.
 */
using pkilib = pelvilia.cylarex.pkilib;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.common;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib.ad;
using System.Linq;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.New, "ZPkiCertRequest")]
    [OutputType(typeof(pkilib.ICertificateRequest))]
    [Alias("nzpcsr")]
    public class NewPkiCertRequest : PSCmdlet
    {
        private PsLogHandler l;
        public NewPkiCertRequest()
        {
            l = new PsLogHandler(this);
        }

        [Parameter(Mandatory = false, HelpMessage = "Subject name in DN form, eg 'CN = mycert, O = company, C = SE' or 'CN = myapp.mycompany.com'")]
        public string Subject { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Name of the Key Storage Provider or Crypto Service Provider to use for key storage.")]
        public string CryptoProvider { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Public key algorithm")]
        [ValidateSet("RSA", "ECC", "DSA")]
        public string KeyAlg { get; set; } = "RSA";

        [Parameter(Mandatory = false, HelpMessage = "Public key size")]
        public int KeySize { get; set; } = 2048;

        [Parameter(Mandatory = false, HelpMessage = "Hash algorithm")]
        [ValidateSet("SHA1", "SHA256", "SHA384", "SHA512")]
        public string Hash { get; set; } = "SHA256";

        [Parameter(Mandatory = false, HelpMessage = "Subject Alternate Names. Format: <type>:<name>, eg DNS:app.com or UPN:user@domain.com")]
        public string[] SANs { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Use settings from AD cert template.")]
        public string Template { get; set; }

        private bool _enforceTpl = false;
        [Parameter(Mandatory = false, HelpMessage = "Ensure that request complies with template settings. Any cmdlet parameters that conflict with template settings will be ignored.")]
        public SwitchParameter EnforceTemplate
        {
            get { return _enforceTpl; }
            set { _enforceTpl = value; }
        }

        private bool _extraVerbose = false;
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
        }

        protected override void ProcessRecord()
        {
            // Only zero and negative sizes are rejected here; any other size is passed on to the
            // request unchecked.
            if (KeySize < 1)
                l.ErrArgumentTerminate("KeySize must be a positive value supported by the provider for the given key type.");
            pkilib.PkiManager pm = pkilib.PkiManager.GetManager();
            IAdDiscovery ad = pm.GetAdDiscovery(true);
            pkilib.cert.ICertTemplate t = null;
            if (!string.IsNullOrWhiteSpace(Template))
            {
                IEnumerable<pkilib.cert.ICertTemplate> tpls = ad.getAdTemplates(Template);
                // Count() enumerates the result on each call. ErrTerminate throws, so t is
                // assigned only when exactly one template matched.
                if (tpls.Count() > 1)
                    l.ErrTerminate("found multiple templates matching [" + Template + "]");
                if (tpls.Count() < 1)
                    l.ErrTerminate("Template not found: [" + Template + "]");
                t = tpls.FirstOrDefault();
            }
            // Logged even when no template was given, in which case the brackets are empty.
            l.Debug("Using template [" + Template + "] as input");
            if (t != null) {
                // A template with an enrollee-supplied subject needs either a Subject or at least
                // one SAN. A SAN alone is enough, so SANs = {'DNS:app.com'} with no Subject
                // passes.
                if (t.NameFlags.HasFlag(pkilib.cert.TemplateNameFlags.EnrolleeSuppliesSubject))
                {
                    // Template requires Subject to be set by enrollee.
                    if (string.IsNullOrWhiteSpace(Subject) && (SANs == null || SANs.Length == 0))
                    {
                        l.ErrArgumentTerminate("Templates requires enrollee to supply subject, but neither Subject nor SAN given.");
                    }
                }
                else
                {
                    // Template requires AD DN as subject.
                    if (!string.IsNullOrWhiteSpace(Subject))
                        l.Warn("Template requires AD DN as subject. If request is submitted using this template, supplied value will not be honoured by CA.");
                }
            }
            // All parameters and the template go onto the request, which is then made with a new key.
            pkilib.CertificateRequest req = pm.CreateCertificateRequest();
            // Subject is assigned only when given, so a request without one keeps the value
            // CreateCertificateRequest left on it.
            if (!string.IsNullOrWhiteSpace(Subject)) {
                req.Subject = Subject;
            }
            req.KeyAlg = KeyAlg;
            req.KeySize = KeySize;
            req.Hash = Hash;
            req.SANs = SANs;
            // t is null when no template was given, and EnforceTemplate is passed on either way.
            req.Template = t;
            req.EnforceTemplate = EnforceTemplate;
            req.CryptoProvider = CryptoProvider;
            try
            {
                // Only UserArgumentException is turned into an argument error; any other exception
                // from Generate propagates out of ProcessRecord. The request is written only after
                // Generate succeeds.
                req.Generate();
            }
            catch (UserArgumentException ex)
            {
                l.ErrArgumentTerminate(ex.Message);
            }
            WriteObject(req);
        }
    }
}
