/*
 * Returns the JSON serializer settings for relational storage through a single get-or-create call.
 */
using Newtonsoft.Json;

namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalStorageJsonSerializerSettings
    {
        JsonSerializerSettings GetOrCreate();
    }
}
