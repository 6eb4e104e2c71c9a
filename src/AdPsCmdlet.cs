/*
 * Adds Active Directory connection switches to the base cmdlet and, at pipeline start, copies them
 * into the PkiManager before asking it for an AD discovery object, which derived cmdlets then use
 * through the ad field. The connection settings are reset first and then only one of domain
 * controller, domain or user-domain selection is applied. A domain controller wins over a domain,
 * and the user-domain switch is consulted only when neither is given. AddUserProperties lets
 * derived cmdlets widen a query's returned attributes from user-supplied names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.ad;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    public class AdPsCmdlet : BasePsCmdlet
    {
        /// <summary>
        /// Lets derived cmdlets run AD calls so that library errors become log messages and a null
        /// or empty result instead of exceptions.
        /// </summary>
        internal QueryHelper<AdObject> query = new QueryHelper<AdObject>();

        protected IAdDiscovery ad;
        protected string _DomainController;
        protected string _Domain;
        protected string _SiteName;
        protected bool _UserDomain;
        protected bool _DnsOnly;
        protected bool _Rpc;

        [Parameter(Mandatory = false, HelpMessage = "Use RPC interface for querying. If false/not set, use ADWS (default)")]
        public SwitchParameter Rpc
        {
            get { return _Rpc; }
            set { _Rpc = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Connect to specified domain instead of current user/local computer's domain.")]
        public string Domain {
            get { return _Domain; }
            set { _Domain = value; } 
        }

        [Parameter(Mandatory = false, HelpMessage = "Connect to specific domain controller. This takes precedence over both Domain and UserDomain parameter settings.")]
        public string DomainController {
            get { return _DomainController; }
            set { _DomainController = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Force use of the specified Active Directory site.")]
        public string SiteName {
            get { return _SiteName; }
            set { _SiteName = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "If not set/false, connect to computer's domain. If true, connect to current user's domain.")]
        public SwitchParameter UserDomain {
            get { return _UserDomain; }
            set { _UserDomain = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Use only DNS for AD infrastructure discovery. Do not use Win32/DirectoryServices API.")]
        public SwitchParameter DnsOnly {
            get { return _DnsOnly; }
            set { _DnsOnly = value; }
        }

        protected override void BeginProcessing()
		{
			// The base call must run first because it creates the log handler l and fetches pm,
			// both of which are used right after it.
			base.BeginProcessing();
            l.Trace("AdPsCmdlet.BeginProcessing()");

            pm.UseAdRpc = _Rpc;
			pm.UseDnsOnly = _DnsOnly;            
			// Resets the same settings the base just cleared, so only the values applied below
			// take effect.
			pm.UserDomain = false;
			pm.Domain = null; 
            pm.DomainController = null;
            pm.Site = null; 

			if (!string.IsNullOrWhiteSpace(_SiteName))
				pm.Site = _SiteName;
            // For example, -DomainController dc1 -Domain corp sets only DomainController, leaving
            // Domain null and UserDomain false.
            if (!string.IsNullOrWhiteSpace(_DomainController))
                pm.DomainController = _DomainController; 
            else if (!string.IsNullOrWhiteSpace(_Domain))
				pm.Domain = _Domain;
			else
				pm.UserDomain = _UserDomain;

            // A null result is reported as a non-terminating error, so processing continues and ad
            // stays null for derived cmdlets.
            ad = pm.GetAdDiscovery(_Rpc, _DnsOnly);
			if (ad == null)
			{
				ApplicationException ex = new ApplicationException("Initialization failed");
				ErrorRecord rec = new ErrorRecord(ex, "error", ErrorCategory.ResourceUnavailable, this);
				WriteError(rec);
			}
		}        

        /// <summary>
        /// Appends the schema attribute for each given name to the query's return list, skipping
        /// those already present, so duplicates add nothing; a null props leaves the query
        /// unchanged.
        /// </summary>
        protected void AddUserProperties(AdQuery q, IEnumerable<string> props)
        {
			if (props == null)
				return;
			List<AdSchemaAttribute> addAttrs = new List<AdSchemaAttribute>();
			foreach (string p in props)
			{
				// Names are lowercased before the schema lookup, so CN and cn resolve to the same
				// attribute.
				string lowp = p.ToLower();
				addAttrs.Add(AdSchema.GetSchemaNameFor(lowp, false));
			}
			if (addAttrs.Count() > 0)
			{
				foreach (AdSchemaAttribute attr in addAttrs)
					if (!q.ReturnAttributes.Contains(attr)) q.ReturnAttributes.Add(attr);
			}
		}

    }
}
