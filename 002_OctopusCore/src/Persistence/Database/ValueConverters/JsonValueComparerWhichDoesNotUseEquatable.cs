/*
 * A JSON value comparer for type T that passes the serializer settings and cloner to its base and
 * fixes the base's third constructor argument to false.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Data.Storage.Database;
using Octopus.Diagnostics;
using Octopus.FeatureToggles;
using Serilog;

namespace Octopus.Core.Persistence.Database.ValueConverters
{
    public class JsonValueComparerWhichDoesNotUseEquatable<T> : JsonValueComparer<T>
    {
        public JsonValueComparerWhichDoesNotUseEquatable(IRelationalStorageJsonSerializerSettings jsonSerializerSettings,
            ICloner cloner) : base(jsonSerializerSettings, cloner, false)
        {
        }
    }
}
