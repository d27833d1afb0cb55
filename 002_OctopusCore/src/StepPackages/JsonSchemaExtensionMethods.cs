/*
 * Helpers for walking NJsonSchema step schemas. They follow reference chains, expand anyOf unions
 * into their leaf schemas, and find the single definition marked as root. They also pick which
 * object member of a union applies to an input item, from either JSON or OCL, by matching the
 * properties that carry a const extension value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using Octopus.Ocl;

namespace Octopus.Core.StepPackages
{
    public static class JsonSchemaExtensionMethods
    {
        /// <summary>
        /// Recurses through chained references until it reaches a schema with no reference; a null
        /// input comes back as null.
        /// </summary>
        public static JsonSchema? ResolveReference(this JsonSchema? schema)
        {
            if (schema is null || !schema.HasReference || schema.Reference is null)
                return schema;

            return ResolveReference(schema.Reference);
        }

        /// <summary>
        /// Nested unions are flattened depth first. For example, anyOf [A, ref to B] where B is
        /// anyOf [C, D] yields A, C, D.
        /// </summary>
        public static IEnumerable<JsonSchema> FlattenUnionTypes(this JsonSchema? possibleUnionType)
        {
            var resolvedSchema = possibleUnionType.ResolveReference()!;
            
            return resolvedSchema.AnyOf is { Count: > 0 }
                ? resolvedSchema.AnyOf.SelectMany(FlattenUnionTypes)
                : [resolvedSchema];
        }

        public static JsonSchema GetRootDefinition(this JsonSchema schema)
        {
            // Only the presence of the isRoot key counts, not its value.
            var rootOptions = schema.Definitions
                .Where(definition => definition.Value.ExtensionData?.ContainsKey("isRoot") == true)
                .ToArray();

            // Exactly one root definition must exist; zero or several both throw.
            if (!rootOptions.Any())
                throw new InvalidOperationException("Could not locate the root schema");

            if (rootOptions.Length > 1)
                throw new InvalidOperationException("More than one root schema identified");

            return rootOptions[0].Value;
        }

        public static bool ContainsExtensionProperty(this JsonSchema jsonSchema, string propertyName) 
            => jsonSchema.ExtensionData?.ContainsKey(propertyName) == true;

        public static bool AllDiscriminatorTypesMatch(this JsonSchema possibleType, JToken arrayItemFromInputs)
        {
            // Discriminator matching only makes sense on object schemas, so any other union member
            // type throws.
            if (possibleType.Type != JsonObjectType.Object)
                throw new Exception("Only unions of object types are allowed.");
            
            var constantProperties = possibleType.Properties.Where(p => p.Value.ContainsExtensionProperty("const"));

            // We determine which possible sub-schema this is by locating the union
            // types on the root object that use the const extension property
            return constantProperties.All(
                discriminatorProperty =>
                {
                    // A missing input property gives null, which never matches. With no const
                    // properties, All returns true and the schema matches any item. For example,
                    // const "http" on "type" matches {"type":"http"} but not {"type":"ftp"}.
                    var inputValue = arrayItemFromInputs[discriminatorProperty.Key]?.ToString();
                    var possibleValue = discriminatorProperty.Value.ExtensionData?["const"]?.ToString();
                    return inputValue == possibleValue && inputValue != null;
                });
        }

        public static bool AllDiscriminatorTypesMatch(this JsonSchema possibleType, OclBody arrayItemFromInputs)
        {
            if (possibleType.Type != JsonObjectType.Object)
                throw new Exception("Only unions of object types are allowed.");
            
            var constantProperties = possibleType.Properties.Where(p => p.Value.ContainsExtensionProperty("const"));

            // We determine which possible sub-schema this is by locating the union
            // types on the root object that use the const extension property
            return constantProperties.All(
                discriminatorProperty =>
                {
                    // Only the first element with the property's name is checked, and it must be
                    // an attribute; a block with that name fails the match.
                    if (arrayItemFromInputs.FirstOrDefault(e => e.Name.Equals(discriminatorProperty.Key)) is OclAttribute property)
                    {
                        var possibleValue = discriminatorProperty.Value.ExtensionData?["const"]?.ToString();
                        // Values are compared as strings, so the attribute's value and the const
                        // value must have the same text form.
                        return property.Value?.ToString() == possibleValue;
                    }

                    return false;
                });
        }
    }
}
