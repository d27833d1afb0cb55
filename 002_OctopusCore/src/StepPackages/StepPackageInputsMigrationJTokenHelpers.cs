/*
 * Builds a copy of a JSON object or array with every null-typed property and array element
 * removed. It recurses into nested objects and arrays that have content. Scalars are returned
 * unchanged. For example, {"a":null,"b":[1,null]} becomes {"b":[1]}.
 */
using Newtonsoft.Json.Linq;

namespace Octopus.Core.StepPackages;

public static class StepPackageInputsMigrationJTokenHelpers
{
    public static JToken SanitizeNullsInJToken(JToken token)
    {
        if (token.Type == JTokenType.Object)
        {
            var ob = new JObject();
            foreach (var property in token.Children<JProperty>())
            {
                var sanitizedValue = property.Value;
                // Children without values skip recursion and are added as they are. An object
                // whose members were all null is kept as an empty object, so {"a":{"x":null}}
                // becomes {"a":{}}.
                if (sanitizedValue.HasValues)
                {
                    sanitizedValue = SanitizeNullsInJToken(sanitizedValue);
                }

                if (IsPressentNull(sanitizedValue)) continue;
                ob.Add(property.Name, sanitizedValue);
            }

            return ob;
        }

        if (token.Type == JTokenType.Array)
        {
            var array = new JArray();
            foreach (var child in token.Children())
            {
                var sanitizedValue = child;
                if (sanitizedValue.HasValues)
                {
                    sanitizedValue = SanitizeNullsInJToken(sanitizedValue);
                }

                if (IsPressentNull(sanitizedValue)) continue;
                array.Add(sanitizedValue);
            }

            return array;
        }

        return token;
    }

    /// <summary>
    /// Only an explicit JSON null counts here. Empty strings and empty containers are kept.
    /// </summary>
    internal static bool IsPressentNull(JToken jToken)
    {
        return jToken.Type == JTokenType.Null;
    }
    
}
