using System;
using System.Collections.Generic;

namespace pelvilia.cylarex.pkilib.ad
{
    /// <summary>
    /// A directory object: its attributes under lower-case names.
    /// </summary>
    public class AdObject
    {
        private readonly Dictionary<string, AdAttribute> attributes = new Dictionary<string, AdAttribute>();

        public string DistinguishedName { get; set; }

        public AdAttribute this[string name]
        {
            get { return attributes[name.ToLowerInvariant()]; }
            set { attributes[name.ToLowerInvariant()] = value; }
        }

        public bool ContainsKey(string name) { return attributes.ContainsKey(name.ToLowerInvariant()); }

        public IEnumerable<string> Keys => attributes.Keys;

        /// <summary>The DACL of nTSecurityDescriptor, when it was read.</summary>
        public IEnumerable<AdAccessRule> Access => throw new NotImplementedException();
    }

    /// <summary>
    /// One attribute's values, as strings and as bytes.
    /// </summary>
    public class AdAttribute
    {
        public AdSchemaAttribute SchemaName { get; set; }
        public string Value => Values.Count > 0 ? Values[0] : null;
        public byte[] BinaryValue => BinaryValues.Count > 0 ? BinaryValues[0] : null;
        public bool IsMultivalue => Math.Max(Values.Count, BinaryValues.Count) > 1;
        public List<string> Values { get; } = new List<string>();
        public List<byte[]> BinaryValues { get; } = new List<byte[]>();
    }

    /// <summary>Rights of an access rule (the directory's access mask bits).</summary>
    [Flags]
    public enum AdRights
    {
        CreateChild = 0x1, DeleteChild = 0x2, ListChildren = 0x4, Self = 0x8, ReadProperty = 0x10,
        WriteProperty = 0x20, DeleteTree = 0x40, ListObject = 0x80, ExtendedRight = 0x100,
        Delete = 0x10000, ReadControl = 0x20000, WriteDacl = 0x40000, WriteOwner = 0x80000,
        GenericRead = 0x20094, GenericWrite = 0x20028, GenericAll = 0xF01FF,
    }

    /// <summary>
    /// One entry of an object's DACL.
    /// </summary>
    public class AdAccessRule
    {
        public string Sid { get; set; }
        public AdRights Rights { get; set; }
        public bool Allow { get; set; }
        /// <summary>The property, property set or extended right the rule is limited to, else empty.</summary>
        public Guid ObjectType { get; set; }
        public Guid InheritedObjectType { get; set; }
        public bool IsInherited { get; set; }
    }
}
