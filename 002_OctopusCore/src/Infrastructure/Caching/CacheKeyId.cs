/*
 * Identifier for cache keys with the "CacheKeys-" prefix, rejecting values over 50 characters to
 * fit the KeyId column.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Infrastructure.Caching;

public class CacheKeyId : PrefixedNumericStringTinyType, IIdTinyType
{
    public CacheKeyId(string value) : base(value, "CacheKeys-")
    {
        if (value.Length > 50)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "value must be 50 characters or less");
        }
    }
}
