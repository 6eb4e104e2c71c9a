using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace pelvilia.cylarex.pkilib.connectivity
{
    /// <summary>A protocol ("tcp", "udp", "np") and port or pipe on a host.</summary>
    public class Binding
    {
        public string Hostname { get; set; }
        public string Protocol { get; set; }
    }

    public interface IServiceInterface
    {
        IEnumerable<Binding> Bindings { get; }
    }

    public class RpcServiceInterface : IServiceInterface
    {
        public IEnumerable<Binding> Bindings { get; set; }
    }

    public static class WellKnownServices
    {
        public class Service
        {
            public IEnumerable<RpcServiceInterface> RpcInterfaces { get; set; }
            public IEnumerable<IServiceInterface> StaticInterfaces { get; set; }
        }
        public static Service ActiveDirectory => throw new NotImplementedException();
        public static Service Adcs => throw new NotImplementedException();
        public static class Windows
        {
            public static IServiceInterface RpcEpm => throw new NotImplementedException();
        }
    }

    public class ConnectTestResult
    {
        public enum TestResult { Success }
        public TestResult Result { get; set; }
    }

    public static class ConnectivityTester
    {
        public static Task<ConnectTestResult> TestServiceBindingAsync(string host, Binding binding, uint timeout) => throw new NotImplementedException();
    }

    public static class RpcEpMapperClient
    {
        public static IEnumerable<RpcServiceInterface> QueryEpmWithInterface(string server, IEnumerable<RpcServiceInterface> interfaces) => throw new NotImplementedException();
    }
}
