/*
 * Compares byte arrays by content rather than by reference; a null array becomes an empty span in
 * both methods, so null equals an empty array and hashes alike.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        public bool Equals(byte[]? a, byte[]? b)
        {
            return new ReadOnlySpan<byte>(a)
                .SequenceEqual(new ReadOnlySpan<byte>(b));
        }

        public int GetHashCode(byte[]? a)
        {
            var hashValue = new HashCode();
            hashValue.AddBytes(a);
            return hashValue.ToHashCode();
        }
    }
}
