/*
 * Wraps an optional byte array as an ordered, comparable version value. CompareTo defines the
 * order, and every equality member routes through it: a null array ranks below any array, two
 * nulls are equal, and otherwise the bytes compare one by one. None is the shared instance with no
 * bytes.
 */
using System;

namespace Octopus.Core.Model
{
    public class DataVersion : IComparable<DataVersion>, IEquatable<DataVersion>
    {
        public static DataVersion None = new(null);
        
        public DataVersion(byte[] version)
        {
            Version = version;
        }

        public byte[] Version { get; }

        /// <summary>
        /// For example, {1,2} ranks below {1,3}, and {1,2} ranks below {1,2,0}.
        /// </summary>
        public int CompareTo(DataVersion other)
        {
            if (Version == null && other?.Version == null) return 0;
            if (Version == null) return -1;
            if (other?.Version == null) return 1;
            // Bytes are compared from the first; when one version is a prefix of the other,
            // the shorter one ranks lower.
            for (var i = 0; i < Version.Length && i < other!.Version.Length; i++)
            {
                var result = Version[i].CompareTo(other!.Version[i]);
                if (result != 0)
                {
                    return result;
                }
            }
            return Version.Length.CompareTo(other!.Version.Length);
        }

        public override string ToString()
        {
            // Renders hyphen-separated hex pairs, so {10,255} prints as 0A-FF.
            return BitConverter.ToString(Version);
        }

        public bool Equals(DataVersion other)
            => CompareTo(other) == 0;

        public override bool Equals(object obj)
        {
            if (obj is null) 
                return false;
            if (ReferenceEquals(this, obj)) 
                return true;
            if (obj.GetType() != GetType()) 
                return false;
            return Equals((DataVersion) obj);
        }

        public static bool operator ==(DataVersion left, DataVersion right)
            => Equals(left, right);

        public static bool operator !=(DataVersion left, DataVersion right)
            => !Equals(left, right);

        /// <summary>
        /// The ordering operators call CompareTo on left, so left must not be null; == and != go
        /// through object.Equals, which accepts nulls.
        /// </summary>
        public static bool operator <(DataVersion left, DataVersion right)
            => left.CompareTo(right) < 0;

        public static bool operator >(DataVersion left, DataVersion right)
            => left.CompareTo(right) > 0;

        public override int GetHashCode()
            => Version?.GetHashCode() ?? 0;
    }
}
