using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Json;

namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Reads a step package's inputs.json schema to find the account inputs it declares.
    /// </summary>
    public class StepPackageSchemaParser
    {
        readonly IJsonSchemaFactory jsonSchemaFactory;

        public StepPackageSchemaParser(IJsonSchemaFactory jsonSchemaFactory)
        {
            this.jsonSchemaFactory = jsonSchemaFactory;
        }

        /// <summary>
        /// Yields each account type once, in first-seen order. Only properties reachable from the
        /// single isRoot definition are examined.
        /// </summary>
        public async IAsyncEnumerable<string> GetSupportedAccountTypes(string rawSchema, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var stepPackageInputs = await jsonSchemaFactory.FromJson(rawSchema, cancellationToken);

            // Supported discovery (account types) can be found under schema properties that have discovery type = AccountType
            var uniqueAccountTypes = GetSchemaProperties(GetRootDefinition(stepPackageInputs),
                                                         x => x.ExtensionData is not null && x.ExtensionData.ContainsKey("isAccount"))
                                     .Select(pair =>
                                     {
                                         // An accountType extension value that is not a string is
                                         // treated like a missing one and falls back to the
                                         // default type.
                                         if ((pair.ExtensionData?.TryGetValue("accountType", out var t) ?? false) && t is string name)
                                         {
                                             return name;
                                         }

                                         // Step packages that have not been updated to use the new inputs.json format will not have the extension property
                                         // set. In this case, it's safe to assume an Azure Service Principal is the only possible Account type
                                         return AccountTypes.AzureServicePrincipalAccountType.ToString();
                                     })
                                     .Distinct();

            foreach (var accountType in uniqueAccountTypes)
            {
                yield return accountType;
            }
        }

        /// <summary>
        /// Given a well known schema format, retrieve the root definition (indicated by the isRoot extension data property)
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public static JsonSchema GetRootDefinition(JsonSchema schema)
        {
            // The schema must contain exactly one definition marked isRoot; zero or several throw.
            var rootDefinitions = schema.Definitions.Where(definition => definition.Value.ExtensionData is not null && definition.Value.ExtensionData.ContainsKey("isRoot")).ToArray();

            if (!rootDefinitions.Any())
            {
                throw new InvalidOperationException("Could not locate the root schema");
            }

            if (rootDefinitions.Length > 1)
            {
                throw new InvalidOperationException("More than one root schema identified");
            }

            return rootDefinitions[0].Value;
        }

        /// <summary>
        /// Given a <see cref="JsonSchema"/>, look for the specified types. Currently this does a lot of things and should be split up. 
        ///     It can handle OneOf/AnyOf based properties, find child objects that are Azure accounts, and Arrays including searching inside arrays for accounts and AzureSubscription properties.
        /// </summary>
        public static IEnumerable<string> LocatePathsInObject(string currentPath, IDictionary<string, JsonSchemaProperty> properties, StepPackageInputs inputs, System.Predicate<JsonSchema> matchesFilter)
        {
            // Each property path is built from the parent path, e.g. "" and "Azure" give "Azure",
            // and "Azure" and "Region" give "Azure.Region".
            return properties.SelectMany(property => LocatePaths(FormatPath(currentPath, property.Key), property.Value, inputs, matchesFilter));
        }

        /// <summary>
        /// Collects matching leaf properties by walking anyOf members, array item schemas and
        /// nested objects. Object and array properties themselves are never tested against the
        /// filter, only their contents.
        /// </summary>
        static IEnumerable<JsonSchemaProperty> GetSchemaProperties(JsonSchema schema, System.Predicate<JsonSchemaProperty> matchesFilter)
        {
            var list = new List<JsonSchemaProperty>();
            foreach (var pair in schema.Properties)
            {
                var property = pair.Value.ResolveReference();
                // anyOf members are searched in addition to the property's own type, not instead
                // of it.
                if (property.AnyOf is not null && property.AnyOf.Any())
                {
                    foreach (var anyOf in property.AnyOf.SelectMany(t => t.FlattenUnionTypes()))
                    {
                        list.AddRange(GetSchemaProperties(anyOf, matchesFilter));
                    }
                }

                switch (property.Type)
                {
                    case JsonObjectType.Array:
                        var resolvedReference = property.Item.ResolveReference();
                        list.AddRange(GetSchemaProperties(resolvedReference, matchesFilter));
                        break;
                    case JsonObjectType.Object:
                        list.AddRange(GetSchemaProperties(property, matchesFilter));
                        break;
                    default:
                    {
                        // The filter is tested on the unresolved property, so extension data
                        // placed on a referenced schema is not seen here.
                        if (matchesFilter(pair.Value))
                        {
                            list.Add(pair.Value);
                        }
                        break;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Unlike the property walk, this follows the actual input values: unions are narrowed by
        /// discriminator and arrays are expanded per element. It returns the input paths whose
        /// schema matches the filter.
        /// </summary>
        static IEnumerable<string> LocatePaths(string currentPath, JsonSchema type, StepPackageInputs inputs, System.Predicate<JsonSchema> matchesFilter)
        {
            var typeToExamine = type.ResolveReference();

            // Sometimes the type is defined by a oneOf member. In this case, it referenced a union type (discriminator) and we have to use
            // the discriminator value to find the actual schema for that object
            if (typeToExamine.AnyOf is not null && typeToExamine.AnyOf.Any())
            {
                // Now, so far I actually haven't found a case where this would return a list of schemas - and in that case,
                // we know the current input model specifies exactly which union type it is
                // According to the spec, discriminators should only have string type
                // https://github.com/OAI/OpenAPI-Specification/blob/3.0.0/versions/3.0.0.md#discriminatorObject
                var targetAnyOf = typeToExamine.AnyOf.SelectMany(t => t.FlattenUnionTypes())
                                               .Single(possibleType => possibleType.AllDiscriminatorTypesMatch(inputs.GetTokenAt(currentPath)));

                // Single() throws when the input value matches no union member or matches several.
                return LocatePaths(currentPath, targetAnyOf, inputs, matchesFilter);
            }

            switch (typeToExamine.Type)
            {
                case JsonObjectType.Array:
                    var arrayItemType = typeToExamine.Item.ResolveReference();

                    // Type check needed because it could be a JValue of "null"
                    if (inputs.GetTokenAt(currentPath) is JArray array)
                    {
                        // One path per element, e.g. "Azure.Regions" with two items gives
                        // "Azure.Regions[0]" and "Azure.Regions[1]", each walked with the item
                        // schema.
                        return array.SelectMany((_, index) => LocatePaths(FormatArrayPath(currentPath, index), arrayItemType, inputs, matchesFilter));
                    }

                    return Enumerable.Empty<string>();
                case JsonObjectType.Object:
                    // A matching object is returned whole and its properties are not searched
                    // further.
                    return !matchesFilter(typeToExamine) ? LocatePathsInObject(currentPath, typeToExamine.Properties, inputs, matchesFilter) : new[] { currentPath };
                case JsonObjectType.String:
                    return !matchesFilter(typeToExamine) ? Enumerable.Empty<string>() : new[] { currentPath };
                default:
                    return Enumerable.Empty<string>();
            }
        }

        static string FormatPath(string currentPath, string propertyName)
        {
            // A blank path marks the root, so the first level gets no leading dot.
            return string.IsNullOrWhiteSpace(currentPath) ? propertyName : currentPath + "." + propertyName;
        }

        static string FormatArrayPath(string currentPath, int index)
        {
            // Formatting here is touchy, because arrays can come after the current path or directly within in. i.e. `Azure[0]` vs `Azure.Regions[1]` 
            // But `Azure` != `.Azure` so we have custom formatting here
            return $"{currentPath}[{index}]";
        }
    }
}
