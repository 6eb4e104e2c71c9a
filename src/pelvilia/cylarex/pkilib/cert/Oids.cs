using System;
using System.Threading.Tasks;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>An OID with its friendly name (the dotted name when unknown).</summary>
    public class OidW
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
    }

    public static class Oids
    {
        public static OidW MapOid(string oid) => throw new NotImplementedException();
        public static Task<OidW> LookupOnlineAsync(string oid) => throw new NotImplementedException();
    }
}
