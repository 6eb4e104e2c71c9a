using System;

namespace pelvilia.cylarex.pkilib.common
{
    /// <summary>A value the user gave is not valid.</summary>
    public class UserArgumentException : ArgumentException
    {
        public UserArgumentException(string message) : base(message) { }
    }

    /// <summary>The CA administration COM objects could not be created on this machine.</summary>
    public class CertAdminComNotInstalledException : Exception
    {
        public CertAdminComNotInstalledException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>A CA database column name is unknown.</summary>
    public class InvalidColumnException : Exception
    {
        public InvalidColumnException(string message) : base(message) { }
    }

    /// <summary>A server could not be reached or bound.</summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception inner = null) : base(message, inner) { }
    }
}
