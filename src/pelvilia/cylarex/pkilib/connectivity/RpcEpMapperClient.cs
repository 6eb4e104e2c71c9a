using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkilib.connectivity
{
    /// <summary>
    /// A compact DCE/RPC client (C706, MS-RPCE) of the endpoint mapper on TCP 135: binds to its
    /// interface and asks ept_map for the ncacn_ip_tcp endpoints of each interface.
    /// </summary>
    public static class RpcEpMapperClient
    {
        static readonly Guid Epm = new Guid("e1af8308-5d1f-11c9-91a4-08002b14a0fa");
        static readonly Guid Ndr = new Guid("8a885d04-1ceb-11c9-9fe8-08002b104860");

        /// <summary>
        /// Returns a copy of each interface with the TCP bindings the server's endpoint mapper
        /// holds for it; none for interfaces it doesn't know or when the query fails.
        /// </summary>
        public static IEnumerable<RpcServiceInterface> QueryEpmWithInterface(string server, IEnumerable<RpcServiceInterface> interfaces)
        {
            var res = interfaces.Select(i => new RpcServiceInterface { Name = i.Name, Uuid = i.Uuid, Version = i.Version }).ToList();
            try
            {
                using var tcp = new TcpClient(server, 135) { ReceiveTimeout = 5000, SendTimeout = 5000 };
                var s = tcp.GetStream();
                // bind: max frags, no association group, one context: epm v3.0 over NDR v2
                var p = Call(s, 11, 1, Bytes(5840, 5840, 0u, (byte)1, (byte)0, 0, 0, (byte)1, (byte)0, Epm, 3, 0, Ndr, 2u));
                int q = (10 + U16(p, 8) + 3) & ~3;
                if (U16(p, q + 4) != 0)
                    throw new IOException("The endpoint mapper refused the bind");
                uint call = 2;
                foreach (var i in res)
                {
                    // floors: interface, NDR, connection-oriented RPC, TCP port, IP address
                    var t = Bytes(5, 19, (byte)0x0d, i.Uuid, i.Version.Major, 2, i.Version.Minor,
                        19, (byte)0x0d, Ndr, 2, 2, 0, 1, (byte)0x0b, 2, 0, 1, (byte)0x07, 2, 0, 1, (byte)0x09, 4, 0u);
                    // ept_map: object (nil uuid), map_tower, entry_handle (null), max_towers
                    var r = Call(s, 0, call++, Bytes(1u, Guid.Empty, 2u, (uint)t.Length, (uint)t.Length, t,
                        new byte[(4 - t.Length % 4) % 4], 0u, Guid.Empty, 4u));
                    int n = (int)U32(r, 32);
                    int pos = 36 + 4 * n;
                    var ports = new List<int>();
                    for (int k = 0; k < n; k++)
                    {
                        if (U32(r, 36 + 4 * k) == 0)
                            continue;
                        int len = (int)U32(r, pos + 4);
                        int f = pos + 10;
                        for (int c = U16(r, pos + 8); c > 0; c--)
                        {
                            int lhs = U16(r, f);
                            int rhs = U16(r, f + 2 + lhs);
                            if (r[f + 2] == 0x07)
                                ports.Add(r[f + 4 + lhs] << 8 | r[f + 5 + lhs]);
                            f += 4 + lhs + rhs;
                        }
                        pos += 8 + ((len + 3) & ~3);
                    }
                    i.Bindings = ports.Distinct().Select(o => new Binding { Name = i.Name, Hostname = server, Protocol = "tcp", Port = o }).ToArray();
                    Dbg.log.Debug("{0}: {1} tcp binding(s) from the endpoint mapper", i.Name, ports.Count);
                }
            }
            catch (Exception ex)
            {
                Dbg.log.Warn("Endpoint mapper query on {0} failed: {1}", server, ex.Message);
            }
            return res;
        }

        /// <summary>Sends a PDU (bind 11 or request 0) and returns the reply's body, or the stub data of a response.</summary>
        static byte[] Call(Stream s, byte type, uint callId, byte[] body)
        {
            if (type == 0)
                body = Bytes((uint)body.Length, 0, 3).Concat(body).ToArray(); // alloc hint, context 0, opnum 3 (ept_map)
            s.Write(Bytes((byte)5, (byte)0, type, (byte)3, 0x10u, 16 + body.Length, 0, callId, body));
            var res = new MemoryStream();
            byte[] h = new byte[16];
            do
            {
                s.ReadExactly(h);
                var p = new byte[U16(h, 8) - 16];
                s.ReadExactly(p);
                if (h[2] != (type == 0 ? 2 : 12))
                    throw new IOException($"RPC reply of type {h[2]}" + (h[2] == 3 ? $", fault 0x{U32(p, 8):x8}" : ""));
                res.Write(p, type == 0 ? 8 : 0, p.Length - (type == 0 ? 8 : 0));
            } while ((h[3] & 2) == 0);
            return res.ToArray();
        }

        /// <summary>Little-endian bytes of the values; an int is written as 16 bits.</summary>
        static byte[] Bytes(params object[] v)
        {
            var res = new List<byte>();
            foreach (object o in v)
            {
                if (o is byte b)
                    res.Add(b);
                else if (o is int i)
                    res.AddRange(BitConverter.GetBytes((ushort)i));
                else if (o is uint u)
                    res.AddRange(BitConverter.GetBytes(u));
                else if (o is Guid g)
                    res.AddRange(g.ToByteArray());
                else
                    res.AddRange((byte[])o);
            }
            return res.ToArray();
        }

        static int U16(byte[] b, int i) => b[i] | b[i + 1] << 8;
        static uint U32(byte[] b, int i) => (uint)(U16(b, i) | U16(b, i + 2) << 16);
    }
}
