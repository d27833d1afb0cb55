/*
 * Stores T as a JSON string column, fetching serializer settings from GetOrCreate in each
 * conversion, so reads and writes use the same settings source.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class JsonValueConverter<T>(IRelationalStorageJsonSerializerSettings jsonSettings) : ValueConverter<T, string>(
    x => ConvertTo(x, jsonSettings.GetOrCreate()), 
    x => ConvertFrom(x, jsonSettings.GetOrCreate()))
{
    static string ConvertTo(T? value, JsonSerializerSettings jsonSerializerSettings)
        => JsonConvert.SerializeObject(value, jsonSerializerSettings);

    static T? ConvertFrom(string value, JsonSerializerSettings jsonSerializerSettings)
        => JsonConvert.DeserializeObject<T?>(value, jsonSerializerSettings);
}
