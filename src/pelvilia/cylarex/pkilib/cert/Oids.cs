using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>An OID with its friendly name (the dotted name when unknown).</summary>
    public class OidW
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
    }

    /// <summary>OID names: a local table, .NET's own, or an online repository.</summary>
    public static class Oids
    {
        /// <summary>Microsoft PKI OIDs that .NET does not name.</summary>
        static readonly Dictionary<string, string> Local = new Dictionary<string, string>
        {
            ["1.3.6.1.4.1.311.20.2"] = "Certificate Template Name",
            ["1.3.6.1.4.1.311.20.2.1"] = "Certificate Request Agent",
            ["1.3.6.1.4.1.311.20.2.2"] = "Smart Card Logon",
            ["1.3.6.1.4.1.311.21.1"] = "CA Version",
            ["1.3.6.1.4.1.311.21.2"] = "Previous CA Certificate Hash",
            ["1.3.6.1.4.1.311.21.4"] = "Next CRL Publish",
            ["1.3.6.1.4.1.311.21.7"] = "Certificate Template Information",
            ["1.3.6.1.4.1.311.21.10"] = "Application Policies",
            ["1.3.6.1.4.1.311.25.2"] = "NTDS CA Security",
        };

        /// <summary>Names an OID (dotted or a name .NET knows) from the local table or .NET.</summary>
        public static OidW MapOid(string oid)
        {
            var o = new Oid(oid);
            string name = o.Value ?? oid;
            string fn;
            if (!Local.TryGetValue(name, out fn))
                fn = o.FriendlyName;
            if (string.IsNullOrEmpty(fn))
                fn = name;
            return new OidW
            {
                Name = name,
                FriendlyName = fn
            };
        }

        /// <summary>
        /// Asks the repository at ZPKI_OID_REPOSITORY (GET base + OID) for the OID's description;
        /// keeps the local name, with a warning, when it has none.
        /// </summary>
        public static async Task<OidW> LookupOnlineAsync(string oid)
        {
            var res = MapOid(oid);
            string url = (Environment.GetEnvironmentVariable("ZPKI_OID_REPOSITORY") ?? "https://oid-base.com/get/") + res.Name;
            Dbg.log.Debug("Looking up " + url);
            try
            {
                using var resp = await Crl.Http.GetAsync(url).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    Dbg.log.Warn($"OID {res.Name} not found online ({(int)resp.StatusCode} {resp.ReasonPhrase}), keeping the local name");
                else if (resp.Content.Headers.ContentType?.MediaType == "text/html")
                {
                    // A web page names the OID in its title.
                    res.FriendlyName = WebUtility.HtmlDecode(Regex.Match(body, @"<title>\s*(.*?)\s*</title>", RegexOptions.Singleline).Groups[1].Value);
                }
                else
                {
                    res.FriendlyName = body.Trim();
                }
            }
            catch (Exception ex)
            {
                Dbg.log.Warn($"Online OID lookup failed: {ex.Message}, keeping the local name");
            }
            return res;
        }
    }
}
