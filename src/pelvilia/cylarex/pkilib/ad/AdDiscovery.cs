using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using DnsClient;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.ad
{
    /// <summary>
    /// IAdDiscovery over LDAP, bound with Negotiate as the signed-in user, to the DC given or one
    /// (from DNS SRV records) of the domain given, the user's or the computer's, when first needed.
    /// </summary>
    public class AdDiscovery : IAdDiscovery
    {
        private readonly string domainController;
        private readonly string domain;
        private readonly string site;
        private readonly bool userDomain;
        /// <summary>
        /// Null until Connection first opens it, then reused for every search of this discovery.
        /// </summary>
        private LdapConnection connection;
        /// <summary>
        /// Cached rootDSE, read once by GetAdRootDse.
        /// </summary>
        private AdObject rootDse;

        /// <summary>Empty settings count as unset; discovery uses DNS, dnsOnly or not.</summary>
        public AdDiscovery(string domainController, string domain, bool userDomain, string site, bool dnsOnly)
        {
            // Whitespace-only settings become null, so the null checks in Connect and FindDc treat
            // them as unset.
            this.domainController = NullIfEmpty(domainController);
            this.domain = NullIfEmpty(domain);
            this.userDomain = userDomain;
            this.site = NullIfEmpty(site);
        }

        private static string NullIfEmpty(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            return s;
        }

        private LdapConnection Connection
        {
            get
            {
                // Opened lazily, so constructing a discovery never touches the network; a failed
                // Connect leaves this null, and the next access tries again.
                if (connection == null)
                    connection = Connect();
                return connection;
            }
        }

        private LdapConnection Connect()
        {
            string host;
            int port;
            if (domainController != null)
            {
                host = domainController;
                // A named DC is reached on the standard LDAP port; only DNS discovery can supply
                // another port.
                port = 389;
            }
            else
            {
                host = FindDc(out port);
            }
            Dbg.log.Debug($"LDAP to {host}:{port}");
            try
            {
                // Negotiate with null credentials binds as the current user. Bind runs here so
                // that an unreachable host or a refused login fails now, wrapped in
                // ConnectionException, rather than on the first search.
                var c = new LdapConnection(new LdapDirectoryIdentifier(host, port), null, AuthType.Negotiate) { Timeout = TimeSpan.FromSeconds(30) };
                c.SessionOptions.ProtocolVersion = 3;
                // The LDAP library does not chase referrals; Search follows continuation
                // references itself on this same binding.
                c.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                c.Bind();
                return c;
            }
            catch (Exception ex)
            {
                throw new ConnectionException($"Cannot connect to domain controller {host}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The host name of a DC of the target domain (in the site, if one is given) from its SRV
        /// records; its LDAP port goes to port.
        /// </summary>
        private string FindDc(out int port)
        {
            port = 0;
            string d = domain;
            // The domain falls back in order: the one given, then USERDNSDOMAIN when userDomain is
            // set, then the computer's domain.
            if (d == null && userDomain)
                d = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (d == null)
                d = ComputerDomain();
            if (string.IsNullOrEmpty(d))
                throw new ConnectionException("No domain found: give a domain or a domain controller");
            // The site's records first, when a site is given.
            var names = new List<string>();
            // With site Branch and domain corp.example, the names tried are
            // _ldap._tcp.Branch._sites.dc._msdcs.corp.example and then
            // _ldap._tcp.dc._msdcs.corp.example; an empty answer moves on to the next name.
            if (site != null)
                names.Add($"_ldap._tcp.{site}._sites.dc._msdcs.{d}");
            names.Add($"_ldap._tcp.dc._msdcs.{d}");
            foreach (var name in names)
            {
                Dbg.log.Debug("DNS SRV " + name);
                try
                {
                    // The lowest priority wins, with ties going to the highest weight, and each
                    // lookup is bounded by a 3-second timeout. Only DnsResponseException is
                    // rewrapped; other errors pass through as they are.
                    var srv = new LookupClient(new LookupClientOptions { Timeout = TimeSpan.FromSeconds(3) }).Query(name, QueryType.SRV)
                        .Answers.SrvRecords().OrderBy(r => r.Priority).ThenByDescending(r => r.Weight).FirstOrDefault();
                    if (srv != null)
                    {
                        port = srv.Port;
                        // The SRV target ends with the root dot, which is trimmed off to leave a
                        // plain host name.
                        return srv.Target.Value.TrimEnd('.');
                    }
                }
                catch (DnsResponseException ex)
                {
                    throw new ConnectionException($"DNS lookup of {name} failed: {ex.Message}", ex);
                }
            }
            throw new ConnectionException("No domain controller found in DNS for domain " + d);
        }

        /// <summary>The machine's DNS domain, else the resolver's search domain.</summary>
        private static string ComputerDomain()
        {
            string d = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // resolv.conf is read only when the system reports no domain; the first search or
            // domain line that has a value gives the word after the keyword.
            if (string.IsNullOrEmpty(d) && File.Exists("/etc/resolv.conf"))
                d = File.ReadLines("/etc/resolv.conf").Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault(w => w.Length > 1 && (w[0] == "search" || w[0] == "domain"))?[1];
            return d;
        }

        /// <summary>
        /// A paged search. Continuation references name the naming contexts below the base
        /// (configuration, schema, DNS zones), which the DC holds too: searched on the same binding.
        /// </summary>
        private List<AdObject> Search(string baseDn, string filter, SearchScope scope, params string[] attrs)
        {
            // An empty attribute list becomes null, which asks the server for all attributes.
            var req = new SearchRequest(baseDn, filter, scope, attrs.Length == 0 ? null : attrs);
            var page = new PageResultRequestControl(500);
            // Base searches return at most one object, so they go without the paging control;
            // other searches fetch 500 entries per page.
            if (scope != SearchScope.Base)
                req.Controls.Add(page);
            // When nTSecurityDescriptor is requested, only its DACL part is asked for, which is
            // what AdObject.Access parses.
            if (attrs.Contains(AdSchema.nTSecurityDescriptor.Name, StringComparer.OrdinalIgnoreCase))
                req.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
            Dbg.log.Trace($"LDAP search {baseDn} {scope} {filter}");
            var res = new List<AdObject>();
            var refs = new List<Uri>();
            byte[] cookie;
            do
            {
                // The same request is sent for each page, with the cookie updated in the shared
                // control; the loop ends when the server returns no cookie or an empty one.
                var resp = (SearchResponse)Connection.SendRequest(req);
                foreach (SearchResultEntry e in resp.Entries)
                {
                    var o = new AdObject { DistinguishedName = e.DistinguishedName };
                    foreach (DirectoryAttribute d in e.Attributes.Values)
                    {
                        var a = new AdAttribute { SchemaName = new AdSchemaAttribute(d.Name) };
                        o[d.Name] = a;
                        // Values are fetched as bytes and sorted by IsText: a SID or GUID lands in
                        // BinaryValues, while a readable name lands in Values.
                        foreach (byte[] v in d.GetValues(typeof(byte[])))
                        {
                            if (IsText(v))
                                a.Values.Add(Encoding.UTF8.GetString(v));
                            else
                                a.BinaryValues.Add(v);
                        }
                    }
                    res.Add(o);
                }
                // References are collected across all pages and followed only after paging ends.
                refs.AddRange(resp.References.Cast<SearchResultReference>().SelectMany(r => r.Reference));
                cookie = resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
                page.Cookie = cookie;
            } while (cookie != null && cookie.Length > 0);
            // Each reference is searched with the same filter and attributes, and keeps the
            // caller's scope when its URL names none. A DirectoryException from one reference is
            // logged and skipped, so the results already gathered are still returned.
            foreach (var u in refs)
            {
                try
                {
                    string refBase = Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'));
                    SearchScope refScope = Scope(UriParts(u)[1], scope);
                    res.AddRange(Search(refBase, filter, refScope, attrs));
                }
                catch (DirectoryException ex)
                {
                    Dbg.log.Debug("Skipped reference {0}: {1}", u, ex.Message);
                }
            }
            return res;
        }

        /// <summary>The attribute, scope and filter of an LDAP URL, "" where absent.</summary>
        private static string[] UriParts(Uri u)
        {
            // The query ?cn?sub?(x=1) yields cn, sub and (x=1). The three padding empties keep
            // indices 0 to 2 valid even when the URL has no query at all.
            return Uri.UnescapeDataString(u.Query).Split('?').Skip(1).Concat(new[] { "", "", "" }).ToArray();
        }

        /// <summary>The scope an LDAP URL names ("base", "one", "sub"), else none.</summary>
        private static SearchScope Scope(string s, SearchScope none)
        {
            // The comparison is case-sensitive, so SUB falls back to none.
            if (s == "base")
                return SearchScope.Base;
            if (s == "one")
                return SearchScope.OneLevel;
            if (s == "sub")
                return SearchScope.Subtree;
            return none;
        }

        /// <summary>UTF-8 without control characters; binary values (SIDs, DER) are not.</summary>
        private static bool IsText(byte[] v)
        {
            try
            {
                // The throwing decoder raises a DecoderFallbackException, an ArgumentException, on
                // invalid UTF-8, which then counts as binary. Valid UTF-8 holding a control byte
                // such as 0x01 is binary too, while an empty value counts as text.
                return new UTF8Encoding(false, true).GetString(v).All(c => c >= ' ' || c == '\t' || c == '\r' || c == '\n');
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// First throws when the base object is not found or not returned.
        /// </summary>
        private AdObject Base(string dn, params string[] attrs) => Search(dn, "(objectClass=*)", SearchScope.Base, attrs).First();

        /// <summary>An attribute's first value on one object, null if either is absent.</summary>
        private string Read(string dn, string attr)
        {
            try
            {
                var o = Base(dn, attr);
                if (o.ContainsKey(attr))
                    return o[attr].Value;
                return null;
            }
            catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject)
            {
                return null;
            }
        }

        private string RootDse(string name) => GetAdRootDse()[name].Value;

        private string PkiContainer => "CN=Public Key Services,CN=Services," + RootDse("configurationNamingContext");

        public string PkiContainerOid => "CN=OID," + PkiContainer;

        public AdObject GetAdRootDse()
        {
            // The rootDSE is read with an empty base DN and all attributes, at most once per
            // discovery.
            if (rootDse == null)
                rootDse = Base("");
            return rootDse;
        }

        public AdObject GetAdDomain() => Base(RootDse("defaultNamingContext"));

        /// <summary>Forest-wide data: the root domain, the forest level, the domains and partitions.</summary>
        public AdObject GetAdForest()
        {
            var f = new AdObject { DistinguishedName = "CN=Partitions," + RootDse("configurationNamingContext") };
            var refs = Search(f.DistinguishedName, "(objectClass=crossRef)", SearchScope.OneLevel, "nCName", "dnsRoot", "nETBIOSName");
            // The forest's name is the dnsRoot of the crossRef whose nCName equals the root domain
            // naming context.
            SetValues(f, "name", refs.Where(r => r["nCName"].Value == RootDse("rootDomainNamingContext")).Select(r => r["dnsRoot"].Value));
            foreach (var n in new[] { "rootDomainNamingContext", "forestFunctionality", "configurationNamingContext", "schemaNamingContext" })
                SetValues(f, n, new[] { RootDse(n) });
            // Only crossRefs that have a NetBIOS name count as domains, while partitions lists
            // every crossRef's naming context.
            SetValues(f, "domains", refs.Where(r => r.ContainsKey("nETBIOSName")).Select(r => r["dnsRoot"].Value));
            SetValues(f, "partitions", refs.Select(r => r["nCName"].Value));
            return f;
        }

        /// <summary>Gives o a new attribute of that name holding the values.</summary>
        private static void SetValues(AdObject o, string name, IEnumerable<string> values)
        {
            o[name] = new AdAttribute { SchemaName = new AdSchemaAttribute(name) };
            o[name].Values.AddRange(values);
        }

        public string GetForestOid() => Read(PkiContainerOid, AdSchema.msPKICertTemplateOID.Name);

        public MsSchemaVersions GetSchemaVersions(string exchDomainDn)
        {
            string schema = RootDse("schemaNamingContext");
            return new MsSchemaVersions
            {
                AdSchemaVersion = Read(schema, "objectVersion"),
                ExchangeSchemaVersion = Read("CN=ms-Exch-Schema-Version-Pt," + schema, "rangeUpper"),
                ExchangeSystemVersion = Read("CN=Microsoft Exchange System Objects," + (exchDomainDn ?? RootDse("defaultNamingContext")), "objectVersion")
            };
        }

        public IEnumerable<AdObject> FindAdObject(AdQuery q)
        {
            // A null BaseObject searches the default naming context. The scope string is parsed
            // case-insensitively, so subtree works, and an unknown scope makes Enum.Parse throw.
            return Search(q.BaseObject ?? RootDse("defaultNamingContext"), q.LdapFilter, Enum.Parse<SearchScope>(q.SearchScope, true),
                q.ReturnAttributes.Select(a => a.Name).ToArray());
        }

        public void AddQueryDefaultUserProperties(AdQuery q)
        {
            foreach (var n in "cn name displayName sAMAccountName userPrincipalName mail givenName sn distinguishedName objectSid memberOf userAccountControl whenCreated".Split(' '))
            {
                // Names already present are skipped, compared case-insensitively through
                // AdSchemaAttribute.Equals.
                if (!q.ReturnAttributes.Contains(new AdSchemaAttribute(n)))
                    q.ReturnAttributes.Add(AdSchema.GetSchemaNameFor(n, false));
            }
        }

        public IEnumerable<string> getAdCasConfigString()
        {
            // Each config string is host\name, for example ca1.corp.example\Corp-CA.
            return GetEnrollmentServices().Select(es => es["dNSHostName"].Value + "\\" + es["cn"].Value).ToList();
        }

        public IEnumerable<AdObject> GetEnrollmentServices()
        {
            return Search("CN=Enrollment Services," + PkiContainer, "(objectClass=pKIEnrollmentService)", SearchScope.OneLevel,
                "cn", "dNSHostName", "certificateTemplates", "cACertificate");
        }

        public IEnumerable<ICertTemplate> getAdTemplates(string name, bool includePublishingCAs = false)
        {
            return CertTemplate.FindTemplates(this, name, includePublishingCAs);
        }

        /// <summary>
        /// Reads the binary attribute an ldap:// URI names (ldap://host/DN?attribute?scope?filter);
        /// a host in the URI wins over the manager's target.
        /// </summary>
        public static byte[] ReadLdapUri(Uri uri, PkiManager pm)
        {
            var p = UriParts(uri);
            // Attribute options after a semicolon are dropped, so cACertificate;binary reads
            // cACertificate.
            string attr = p[0].Split(';')[0];
            // A missing filter matches every object, and a bare one is wrapped in parentheses
            // below; the scope defaults to base.
            string filter = p[2] == "" ? "objectClass=*" : p[2];
            // With no host, the manager's current target is used; otherwise a new discovery binds
            // to the named host on port 389.
            var ad = uri.Host == "" ? (AdDiscovery)pm.GetAdDiscovery() : new AdDiscovery(uri.Host, null, false, null, false);
            var o = ad.Search(Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')), filter.StartsWith('(') ? filter : $"({filter})",
                Scope(p[1], SearchScope.Base), attr).FirstOrDefault();
            // Throws when no object matched, the attribute is absent, or the attribute held only
            // text values.
            if (o == null || !o.ContainsKey(attr) || o[attr].BinaryValue == null)
                throw new InvalidOperationException($"No {attr} at {uri}");
            return o[attr].BinaryValue;
        }
    }
}
