using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.ca;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib
{
    /// <summary>
    /// The library's entry point, shared by all cmdlets of a session. The cmdlets set the
    /// directory target on it (DomainController, then Domain, then UserDomain; Site beside them)
    /// before they ask for a discovery.
    /// </summary>
    public class PkiManager
    {
        private static readonly PkiManager manager = new PkiManager();

        public static PkiManager GetManager()
        {
            return manager;
        }

        public bool UserDomain { get; set; }
        public string Domain { get; set; }
        public string DomainController { get; set; }
        public string Site { get; set; }
        public bool UseAdRpc { get; set; }
        public bool UseDnsOnly { get; set; }

        public IAdDiscovery GetAdDiscovery()
        {
            return GetAdDiscovery(UseAdRpc, UseDnsOnly);
        }

        public IAdDiscovery GetAdDiscovery(bool rpc)
        {
            return GetAdDiscovery(rpc, UseDnsOnly);
        }

        /// <summary>
        /// Returns a discovery for the current target. It connects when a query first needs the
        /// directory, so getting one never fails for want of a DC. There is no ADWS here: queries
        /// go over LDAP whether rpc is set or not.
        /// </summary>
        public IAdDiscovery GetAdDiscovery(bool rpc, bool dnsOnly)
        {
            Dbg.log.Trace("GetAdDiscovery(rpc: {0}, dnsOnly: {1})", rpc, dnsOnly);
            return new AdDiscovery(DomainController, Domain, UserDomain, Site, dnsOnly);
        }

        /// <summary>
        /// Resolves path against the current directory; with failIfNotExists a missing file
        /// throws.
        /// </summary>
        public string ResolvePath(string path, bool failIfNotExists)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new UserArgumentException("No path given");
            string full = Path.GetFullPath(path, Environment.CurrentDirectory);
            if (failIfNotExists && !File.Exists(full))
                throw new FileNotFoundException("File not found: " + full, full);
            return full;
        }

        /// <summary>
        /// Reads a DER file as it is, or the body of a PEM/base64 file decoded.
        /// </summary>
        public byte[] GetAsnFileAsBytes(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            string txt = Encoding.ASCII.GetString(raw);
            if (raw.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(txt, @"^[a-zA-Z0-9\s+/=-]*$"))
                return raw;
            var body = txt.Split('\n').Select(x => x.Trim()).Where(x => !x.StartsWith("-"));
            return Convert.FromBase64String(string.Concat(body));
        }

        /// <summary>
        /// The config string of a CA on this machine, else empty.
        /// </summary>
        public string GetLocalAdcsConfigString()
        {
            return AdcsCertificateAuthority.GetLocalConfigString();
        }

        /// <summary>
        /// The config string of the first enrollment service AD publishes, else null.
        /// </summary>
        public string GetAdcsConfigString()
        {
            try
            {
                return GetAdDiscovery().getAdCasConfigString().FirstOrDefault();
            }
            catch (Exception ex)
            {
                Dbg.log.Debug("No CA found in AD: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The CAs AD publishes as enrollment services under the given name.
        /// </summary>
        public IEnumerable<AdcsCertificateAuthority> GetAdcsCa(string name)
        {
            return GetAdDiscovery().GetEnrollmentServices()
                .Where(es => es.ContainsKey("cn") && string.Equals(es["cn"].Value, name, StringComparison.OrdinalIgnoreCase))
                .Select(es => new AdcsCertificateAuthority(es["dnshostname"].Value + "\\" + es["cn"].Value))
                .ToList();
        }

        public IEnumerable<IAdCertificateAuthority> GetAdCa(string name)
        {
            return GetAdcsCa(name).Cast<IAdCertificateAuthority>().ToList();
        }

        /// <summary>
        /// Templates by cn or displayName ("" for all), with their publishing CAs when asked.
        /// </summary>
        public IEnumerable<ICertTemplate> GetTemplates(string name, bool includeCAs)
        {
            return GetAdDiscovery().getAdTemplates(name, includeCAs);
        }

        /// <summary>
        /// True for an elevated process (root, or an elevated administrator on Windows).
        /// </summary>
        public bool IsCurrentUserAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public CertificateRequest CreateCertificateRequest()
        {
            return new CertificateRequest();
        }
    }
}
