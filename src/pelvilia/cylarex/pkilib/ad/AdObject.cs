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

        public bool ContainsKey(string name)
        {
            return attributes.ContainsKey(name.ToLowerInvariant());
        }

        public IEnumerable<string> Keys => attributes.Keys;

        /// <summary>The DACL of nTSecurityDescriptor, when it was read.</summary>
        public IEnumerable<AdAccessRule> Access
        {
            get
            {
                // A self-relative security descriptor: the DACL offset at 16, then the ACL header
                // (ACE count at 4) and its ACEs; only (object) allow and deny ACEs are read.
                var rules = new List<AdAccessRule>();
                byte[] sd = ContainsKey(AdSchema.nTSecurityDescriptor.Name) ? this[AdSchema.nTSecurityDescriptor.Name].BinaryValue : null;
                int dacl = sd == null || sd.Length < 20 ? 0 : BitConverter.ToInt32(sd, 16);
                if (dacl == 0)
                    return rules;
                int aceCount = BitConverter.ToUInt16(sd, dacl + 4);
                // p is the offset of the current ACE; each ACE gives its own size at p + 2.
                int p = dacl + 8;
                for (int i = 0; i < aceCount; i++)
                {
                    int type = sd[p];
                    int q = p + 8;
                    // Types 0 and 1 are allow and deny, 5 and 6 their object forms.
                    if (type <= 1 || type == 5 || type == 6)
                    {
                        var r = new AdAccessRule
                        {
                            Rights = (AdRights)BitConverter.ToInt32(sd, p + 4),
                            Allow = type == 0 || type == 5,
                            IsInherited = (sd[p + 1] & 0x10) != 0
                        };
                        if (type >= 5)
                        {
                            int flags = BitConverter.ToInt32(sd, q);
                            q += 4;
                            if ((flags & 1) != 0)
                            {
                                r.ObjectType = new Guid(sd.AsSpan(q, 16));
                                q += 16;
                            }
                            if ((flags & 2) != 0)
                            {
                                r.InheritedObjectType = new Guid(sd.AsSpan(q, 16));
                                q += 16;
                            }
                        }
                        r.Sid = SidToString(sd, q);
                        rules.Add(r);
                    }
                    p += BitConverter.ToUInt16(sd, p + 2);
                }
                return rules;
            }
        }

        /// <summary>The S-1-... form of a binary SID at offset o.</summary>
        internal static string SidToString(byte[] b, int o)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
                authority = authority << 8 | b[o + i];
            var s = "S-" + b[o] + "-" + authority;
            for (int i = 0; i < b[o + 1]; i++)
                s += "-" + BitConverter.ToUInt32(b, o + 8 + 4 * i);
            return s;
        }
    }

    /// <summary>
    /// One attribute's values, as strings and as bytes.
    /// </summary>
    public class AdAttribute
    {
        public AdSchemaAttribute SchemaName { get; set; }
        public string Value
        {
            get { return Values.Count > 0 ? Values[0] : null; }
        }
        public byte[] BinaryValue
        {
            get { return BinaryValues.Count > 0 ? BinaryValues[0] : null; }
        }
        public bool IsMultivalue => Math.Max(Values.Count, BinaryValues.Count) > 1;
        public List<string> Values { get; } = new List<string>();
        public List<byte[]> BinaryValues { get; } = new List<byte[]>();
    }

    /// <summary>Rights of an access rule (the directory's access mask bits).</summary>
    [Flags]
    public enum AdRights
    {
        CreateChild = 0x1,
        DeleteChild = 0x2,
        ListChildren = 0x4,
        Self = 0x8,
        ReadProperty = 0x10,
        WriteProperty = 0x20,
        DeleteTree = 0x40,
        ListObject = 0x80,
        ExtendedRight = 0x100,
        Delete = 0x10000,
        ReadControl = 0x20000,
        WriteDacl = 0x40000,
        WriteOwner = 0x80000,
        GenericRead = 0x20094,
        GenericWrite = 0x20028,
        GenericAll = 0xF01FF,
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
        public override string ToString()
        {
            string s = Allow ? "Allow " : "Deny ";
            s += Sid + " " + Rights;
            if (ObjectType != Guid.Empty)
                s += " " + ObjectType;
            if (IsInherited)
                s += " (inherited)";
            return s;
        }
    }
}
