using System;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A BER/DER node and its children.</summary>
    public class AsnObject
    {
        /// <summary>The node's whole encoding.</summary>
        public byte[] Data { get; protected set; }
        public int Length => Data == null ? 0 : Data.Length;
        public static AsnObject Decode(byte[] data) => throw new NotImplementedException();
        public string ToReadableString() => throw new NotImplementedException();
    }
}
