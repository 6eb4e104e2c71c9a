using System;
using System.Security.Cryptography;
using System.Text;

namespace pelvilia.cylarex.pkilib.adcs
{
    public static class Util
    {
        /// <summary>
        /// The CN under which the forest OID container names an OID object: the OID's last arc, a
        /// dot, and the MD5 hash of the OID text as 32 upper-case hex digits.
        /// </summary>
        public static string OidToOidCn(string oid)
        {
            string lastArc = oid.Substring(oid.LastIndexOf('.') + 1);
            return lastArc + "." + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(oid)));
        }
    }
}
