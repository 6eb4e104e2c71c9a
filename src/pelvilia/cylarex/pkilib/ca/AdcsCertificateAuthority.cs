using System;
using System.Runtime.InteropServices;
using CERTADMINLib;
using CERTCLILib;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.ca
{
    /// <summary>The caller's roles on a CA (the CA's access mask bits).</summary>
    [Flags]
    public enum CaUserRole
    {
        None = 0,
        Admin = 1,
        Officer = 2,
        Auditor = 4,
        Operator = 8,
        Read = 0x100,
        Enroll = 0x200,
    }

    /// <summary>A CA AD publishes.</summary>
    public interface IAdCertificateAuthority
    {
        bool CaPing();
    }

    /// <summary>An AD CS CA reached through its config string (host\CA name).</summary>
    public class AdcsCertificateAuthority : IAdCertificateAuthority
    {
        public AdcsCertificateAuthority(string configString)
        {
            ConfigString = configString;
        }

        public string ConfigString { get; }

        /// <summary>Creates a CA COM object; a class that is not registered means certadm is missing.</summary>
        internal static T Com<T>(Func<T> create)
        {
            try
            {
                return create();
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0x80040154))
            {
                throw new CertAdminComNotInstalledException("The CA administration COM objects are not installed: " + ex.Message, ex);
            }
        }

        public CaUserRole GetCurrentUserRoles()
        {
            var admin = Com(() => new CCertAdmin());
            return (CaUserRole)admin.GetMyRoles(ConfigString);
        }

        /// <summary>True when the CA answers a query for its name (CR_PROP_CANAME).</summary>
        public bool CaPing()
        {
            var admin = Com(() => new CCertAdmin());
            try
            {
                admin.GetCAProperty(ConfigString, 6, 0, 4, 0);
                return true;
            }
            catch (COMException ex)
            {
                Dbg.log.Debug("CA " + ConfigString + " does not answer: " + ex.Message);
                return false;
            }
        }

        /// <summary>The config string of a CA on this machine (CC_LOCALCONFIG), else empty.</summary>
        public static string GetLocalConfigString()
        {
            try
            {
                var config = Com(() => new CCertConfig());
                return config.GetConfig(3) ?? "";
            }
            catch (Exception ex)
            {
                Dbg.log.Debug("No local CA: " + ex.Message);
                return "";
            }
        }
    }
}
