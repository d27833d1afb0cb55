using System;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database.Functions;

namespace Octopus.Core.Features.Approvals;

/// <summary>
/// How many documents hold each value at one path of their stored JSON column.
/// </summary>
public record JsonPathGroup(string? Key, int Count);

public static class JsonPathGroupingExtensionMethods
{
    const string JsonPropertyName = "Json";

    /// <summary>
    /// Groups documents by the scalar at <paramref name="path"/> in their JSON column (JSON_VALUE's
    /// text form) and counts each group. An EF Core query groups in the database; other providers
    /// read the same path from the column in memory.
    /// </summary>
    public static IQueryable<JsonPathGroup> GroupByJsonPath<T>(this IQueryable<T> query, string path) where T : class
    {
        if (!query.IsEntityFrameworkQueryable())
            return query.AsEnumerable()
                .GroupBy(x => ReadJsonScalar(x, path))
                .Select(g => new JsonPathGroup(g.Key, g.Count()))
                .AsQueryable();

        return query
            .GroupBy(x => JsonValueFunction.JsonValue((string)EF.Property<object>(x, JsonPropertyName), path))
            .Select(g => new JsonPathGroup(g.Key, g.Count()));
    }

    static string? ReadJsonScalar<T>(T document, string path) where T : class
    {
        object? column = null;
        for (var type = document.GetType(); type != null && column == null; type = type.BaseType)
            column = type.GetProperty(JsonPropertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.GetValue(document);
        if (column is null)
            return null;

        // Enums are written by name, as the stored column holds them.
        var token = JToken.FromObject(column, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } })).SelectToken(path);
        return token switch
        {
            JValue { Type: JTokenType.String } text => (string?)text,
            JValue { Type: JTokenType.Null } => null,
            JValue scalar => scalar.ToString(Formatting.None),
            _ => null
        };
    }
}
