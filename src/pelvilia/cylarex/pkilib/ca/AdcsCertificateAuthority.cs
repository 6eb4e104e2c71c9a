using System;

namespace pelvilia.cylarex.pkilib.ca
{
    /// <summary>The caller's roles on a CA (the CA's access mask bits).</summary>
    [Flags]
    public enum CaUserRole
    {
        None = 0,
    }

    /// <summary>A CA AD publishes.</summary>
    public interface IAdCertificateAuthority
    {
        bool CaPing();
    }

    /// <summary>An AD CS CA reached through its config string (host\CA name).</summary>
    public class AdcsCertificateAuthority : IAdCertificateAuthority
    {
        public AdcsCertificateAuthority(string configString) { ConfigString = configString; }
        public string ConfigString { get; }
        public CaUserRole GetCurrentUserRoles() => throw new NotImplementedException();
        public bool CaPing() => throw new NotImplementedException();
        /// <summary>The config string of a CA on this machine, else empty.</summary>
        public static string GetLocalConfigString() => throw new NotImplementedException();
    }
}
