/*
 * Two cmdlets turn a CA config string of the form host\CA name into a CA and write a result from
 * it. Get-ZPkiAdcsRoles writes GetCurrentUserRoles from the first CA returned by pm.GetAdcsCa.
 * Test-ZPkiAdcsOnline writes CaPing from the first CA returned by pm.GetAdCa. For each pipeline
 * record, both take ConfigString or fall back to pm.GetLocalAdcsConfigString and then
 * pm.GetAdcsConfigString. They then check the config against one pattern and look the CA up by the
 * part after the backslash.
 */
using System;
using System.Linq;
using System.DirectoryServices;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.ca;
using pelvilia.cylarex.pkilib.adcs;
using pelvilia.cylarex.pkilib.common;
using System.Security.Principal;


namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsCommon.Get, "ZPkiAdcsRoles")]
    [OutputType(typeof(CaUserRole))]
    public class GetPkiAdcsRoles : BasePsCmdlet
    {
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string ConfigString { get; set; }


        protected override void ProcessRecord()
        {
            currentAction = "Get ADCS roles";

            string config = ConfigString;

            // The fallbacks run in order, and each runs only while the value so far is null, empty
            // or whitespace, so a supplied ConfigString is never replaced.
            if(string.IsNullOrWhiteSpace(config))
            {
                config = pm.GetLocalAdcsConfigString();
            }

            if (string.IsNullOrWhiteSpace(config)) config = pm.GetAdcsConfigString();

            if (string.IsNullOrWhiteSpace(config)) l.ErrTerminate("No config string given, and no local or AD CAs could be found.");

            // The warning appears only when the caller gave no ConfigString, and it names the
            // config the fallbacks found.
            if (string.IsNullOrWhiteSpace(ConfigString))
                l.Warn("No Config string supplied. Connecting to " + config);


            // The pattern needs a host of at least two characters starting with a letter or digit,
            // then one backslash, then a CA name of letters, digits, spaces, dots, hyphens or
            // underscores. For example, srv01.corp.local\Corp Issuing CA passes, while a\CA fails
            // because its host has one character.
            if (string.IsNullOrEmpty(config) || !System.Text.RegularExpressions.Regex.IsMatch(config, @"^[a-zA-Z0-9]+[a-zA-Z0-9\-_.]+\\[a-zA-Z0-9 .\-_]+$"))
            {
                l.ErrArgumentTerminate("Config String invalid: " + config);
            }

            l.Debug("Connecting to " + config);
            
            // ok, we actually need the name for GetAdcsCa to work
            string caName = config.Substring(config.IndexOf('\\') + 1);
            // The pattern allows only one backslash, so the CA name is everything after it:
            // srv01.corp.local\Corp Issuing CA gives Corp Issuing CA, and the host part plays no
            // role in the lookup.
            var cas = pm.GetAdcsCa(caName);
            if (cas == null || cas.Count() < 1)
            {
                l.ErrTerminate("No CA named " + caName + " found");
                return;
            }

            AdcsCertificateAuthority ca = cas.First();

            WriteObject(ca.GetCurrentUserRoles());
        }
    }

    [Cmdlet(VerbsDiagnostic.Test, "ZPkiAdcsOnline")]
    public class TestPkiAdcsOnline : BasePsCmdlet
    {
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        public string ConfigString { get; set; }


        protected override void ProcessRecord()
        {
            currentAction = "Check CA online";

            string config = ConfigString;

            if (string.IsNullOrWhiteSpace(config))
            {
                config = pm.GetLocalAdcsConfigString();
            }

            if (string.IsNullOrWhiteSpace(config)) config = pm.GetAdcsConfigString();

            if (string.IsNullOrWhiteSpace(config)) l.ErrTerminate("No config string given, and no local or AD CAs could be found.");

            if (string.IsNullOrWhiteSpace(ConfigString))
                l.Warn("No Config string supplied. Connecting to " + config);

            if (string.IsNullOrEmpty(config) || !System.Text.RegularExpressions.Regex.IsMatch(config, @"^[a-zA-Z0-9]+[a-zA-Z0-9\-_.]+\\[a-zA-Z0-9 .\-_]+$"))
            {
                l.ErrArgumentTerminate("Config String invalid: " + config);
            }

            l.Debug("Connecting to " + config);

            // ok, we actually need the name for GetAdcsCa to work
            string caName = config.Substring(config.IndexOf('\\') + 1);
            var cas = pm.GetAdCa(caName);
            if (cas == null || cas.Count() < 1)
            {
                l.ErrTerminate("No CA named " + caName + " found");
                return;
            }

            IAdCertificateAuthority ca = cas.First();

            WriteObject(ca.CaPing());
        }
    }
}
