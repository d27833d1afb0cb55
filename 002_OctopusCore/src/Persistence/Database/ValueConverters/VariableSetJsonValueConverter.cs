/*
 * Serializes variable set JSON column objects to and from a string column with Newtonsoft.Json.
 * The settings are derived from the relational storage serializer settings: type name handling,
 * type name assembly format handling, the contract resolver and every converter are copied over,
 * while the date options are set here.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class VariableSetJsonValueConverter<T> : ValueConverter<T, string> where T : VariableSet.JsonColumn
{
    public VariableSetJsonValueConverter(IRelationalStorageJsonSerializerSettings jsonSettings) :
        base(x => ConvertTo(x, CreateVariableSetSettings(jsonSettings.GetOrCreate())),
            x => ConvertFrom(x, CreateVariableSetSettings(jsonSettings.GetOrCreate())))
    {
    }

    static JsonSerializerSettings CreateVariableSetSettings(JsonSerializerSettings baseSettings)
    {
        // Dates are written as ISO text in UTC. DateParseHandling.None keeps date-like strings as
        // plain strings when they are read into untyped values.
        var variableSetSettings = new JsonSerializerSettings
        {
            // Better to render ugly date formats and let the consumer work it out
            // than to outright crash
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = baseSettings.TypeNameHandling,
            TypeNameAssemblyFormatHandling = baseSettings.TypeNameAssemblyFormatHandling,
            ContractResolver = baseSettings.ContractResolver
        };

        // Converters are copied one by one into the new settings' own list, so they match the base
        // settings without sharing its collection.
        foreach (var converter in baseSettings.Converters) variableSetSettings.Converters.Add(converter);

        return variableSetSettings;
    }

    static string ConvertTo(T value, JsonSerializerSettings jsonSerializerSettings)
    {
        return JsonConvert.SerializeObject(value, jsonSerializerSettings);
    }

    static T ConvertFrom(string value, JsonSerializerSettings jsonSerializerSettings)
    {
        // The null-forgiving operator means JSON null comes back as null without any check here.
        return JsonConvert.DeserializeObject<T>(value, jsonSerializerSettings)!;
    }
}
