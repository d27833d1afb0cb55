/*
 * Gives Entity Framework equality, hashing and snapshots for a JSON-mapped T. Values implementing
 * IEquatable use their own Equals and GetHashCode, others are compared by their JSON text under
 * the shared serializer settings, and snapshots come from ICloner.
 */
using System;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class JsonValueComparer<T> : ValueComparer<T>
{
    public JsonValueComparer(IRelationalStorageJsonSerializerSettings jsonSerializerSettings, ICloner cloner) : base(
        (left, right) => Equals(left, right, jsonSerializerSettings.GetOrCreate()), 
        instance => HashCode(instance, jsonSerializerSettings.GetOrCreate()),
        instance => cloner.Clone(instance))
    {
    }

    /// <summary>
    /// A null side fails the IEquatable test, so nulls take the serialized path: two nulls both
    /// serialize to "null" and match.
    /// </summary>
    static bool Equals(T? left, T? right, JsonSerializerSettings jsonSerializerSettings)
    {
        // If left or right aren't equatable, then compare the serialized value
        if (left is not IEquatable<T> || right is not IEquatable<T>)
        {
            return JsonConvert.SerializeObject(left, jsonSerializerSettings) == JsonConvert.SerializeObject(right, jsonSerializerSettings);
        }

        return left!.Equals(right);
    }

    /// <summary>
    /// Hashes the JSON text for non-equatable values so that two values which Equals finds equal
    /// also hash alike.
    /// </summary>
    static int HashCode(T instance, JsonSerializerSettings jsonSerializerSettings)
    {
        if (instance is not IEquatable<T>)
        {
            return JsonConvert.SerializeObject(instance, jsonSerializerSettings).GetHashCode();
        }

        return instance.GetHashCode();
    }
}
