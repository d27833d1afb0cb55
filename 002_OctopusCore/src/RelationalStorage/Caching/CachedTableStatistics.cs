/*
 * Immutable record of a table's last data version, row count and a long sum, with value equality
 * and hashing over all three fields.
 */
using System;
using Octopus.Core.Model;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class CachedTableStatistics
    {
        public CachedTableStatistics(DataVersion lastDataVersion, int count, long sum)
        {
            LastDataVersion = lastDataVersion;
            Count = count;
            Sum = sum;
        }

        public DataVersion LastDataVersion { get; }

        public int Count { get; }

        public long Sum { get; }

        protected bool Equals(CachedTableStatistics other)
        {
            return LastDataVersion.Equals(other.LastDataVersion) && Count == other.Count && Sum == other.Sum;
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact runtime type check: an instance of a derived class never equals a base
            // instance, even when all three fields match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((CachedTableStatistics)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(LastDataVersion, Count, Sum);
        }

        /// <summary>
        /// Uses the static object.Equals, so two nulls are equal, a single null is unequal, and
        /// otherwise the override above decides.
        /// </summary>
        public static bool operator ==(CachedTableStatistics left, CachedTableStatistics right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(CachedTableStatistics left, CachedTableStatistics right)
        {
            return !Equals(left, right);
        }
    }
}
