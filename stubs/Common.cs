// Stand-in for the outside common key types, which can't be had here.
using System;

namespace Obrabex.Sdx.Common
{
    public enum KeyType
    {
        Instance,
        Package
    }

    /// <summary>
    /// Names a key by its type and GUID; two identifiers with the same type and GUID are equal.
    /// </summary>
    public class KeyIdentifier
    {
        public KeyIdentifier() { }

        public KeyIdentifier(KeyType type, Guid guid)
        {
            Type = type;
            Guid = guid;
        }

        public KeyType Type { get; set; }
        public Guid Guid { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as KeyIdentifier;
            return other != null && other.Type == Type && other.Guid == Guid;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Type, Guid);
        }

        public override string ToString()
        {
            return Type + ":" + Guid;
        }
    }

    public class KeyRestrictions
    {
        public KeyRestrictions() { }

        public KeyRestrictions(DateTime cacheUntilUtc)
        {
            CacheUntilUtc = cacheUntilUtc;
        }

        public DateTime CacheUntilUtc { get; set; }

        public bool IsExpired
        {
            get { return DateTime.UtcNow >= CacheUntilUtc; }
        }
    }
}
