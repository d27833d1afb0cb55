/*
 * Wraps a string-to-string map of telemetry dimensions as a read-only dictionary that compares by
 * content rather than by reference. The hash is computed once in the constructor from the
 * key/value pairs and reused by GetHashCode and Equals, so two instances holding the same pairs
 * are equal and hash the same.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class PerformanceTelemetryDimensions : IEquatable<PerformanceTelemetryDimensions>, IReadOnlyDictionary<string, string>
    {
        private readonly IReadOnlyDictionary<string, string> dimensions;
        /// <summary>
        /// XOR of every key/value pair's combined hash, fixed at construction; an empty dimension
        /// set leaves it at 0.
        /// </summary>
        private readonly int hashCode;

        public PerformanceTelemetryDimensions(IDictionary<string, string> dimensions)
        {
            // The caller's dictionary is wrapped, not copied, so it must not be changed after
            // construction or the cached hash would no longer match the contents.
            this.dimensions = new ReadOnlyDictionary<string, string>(dimensions);

            foreach (var (key, value) in this.dimensions)
            {
                // Pair hashes are combined with XOR, so the result does not depend on enumeration
                // order and equal sets built in different insertion orders hash the same.
                hashCode ^= HashCode.Combine(key, value);
            }
        }

        public int Count => dimensions.Count;
        public string this[string key] => dimensions[key];
        public IEnumerable<string> Keys => dimensions.Keys;
        public IEnumerable<string> Values => dimensions.Values;

        public override int GetHashCode()
        {
            return hashCode;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => dimensions.GetEnumerator();

        public bool Equals(PerformanceTelemetryDimensions? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Matching hashes are only a quick filter: different pair sets can XOR to the same
            // value, so a full ordinal key-and-value comparison still decides equality.
            return hashCode == other.hashCode && dimensions.ContainsTheSameKeysAndValuesAs(other.dimensions, StringComparer.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a subclass instance from comparing equal to a base
            // instance with the same pairs.
            return obj.GetType() == GetType() && Equals((PerformanceTelemetryDimensions)obj);
        }

        /// <summary>
        /// This calls the static object.Equals, which handles nulls first and then the override
        /// above, so two nulls compare equal and a null never equals an instance.
        /// </summary>
        public static bool operator ==(PerformanceTelemetryDimensions? left, PerformanceTelemetryDimensions? right) => Equals(left, right);
        public static bool operator !=(PerformanceTelemetryDimensions? left, PerformanceTelemetryDimensions? right) => !Equals(left, right);

        public bool ContainsKey(string key)
        {
            return dimensions.ContainsKey(key);
        }

        public bool TryGetValue(string key, out string? value)
        {
            return dimensions.TryGetValue(key, out value);
        }
    }
}
