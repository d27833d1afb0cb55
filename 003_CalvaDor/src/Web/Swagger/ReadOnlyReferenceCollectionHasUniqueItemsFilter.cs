/*
 * Sets uniqueItems on the schemas of ReadOnlyReferenceCollection properties, plain or generic,
 * when those schemas are arrays of strings. A second check covers generic property types with two
 * type arguments whose second argument is a ReadOnlyReferenceCollection. In that case, the
 * string-array schema of the additional properties is marked unique instead.
 */
using System;
using System.Reflection;
using Microsoft.OpenApi;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class ReadOnlyReferenceCollectionHasUniqueItemsFilter : ISchemaFilter
    {
        static bool IsReadOnlyReferenceCollectionType(Type type)
        {
            return type == typeof(ReadOnlyReferenceCollection) || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ReadOnlyReferenceCollection<>));
        }

        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (schema is OpenApiSchema openApiSchema &&
                openApiSchema.Type == JsonSchemaType.Array &&
                openApiSchema.Items?.Type == JsonSchemaType.String &&
                context.MemberInfo is PropertyInfo prop &&
                IsReadOnlyReferenceCollectionType(prop.PropertyType))
            {
                openApiSchema.UniqueItems = true;
            }
            // Example: a Dictionary<string, ReadOnlyReferenceCollection> property yields an object
            // schema whose values are string arrays, and those value schemas get uniqueItems.
            if (schema.AdditionalProperties is OpenApiSchema additionalPropertiesSchema &&
                additionalPropertiesSchema.Type == JsonSchemaType.Array &&
                additionalPropertiesSchema.Items?.Type == JsonSchemaType.String &&
                context.MemberInfo is PropertyInfo property &&
                property.PropertyType.IsGenericType)
            {
                var valueType = property.PropertyType.GetGenericArguments();
                if (valueType != null && valueType.Length == 2 && IsReadOnlyReferenceCollectionType(valueType[1]))
                {
                    additionalPropertiesSchema.UniqueItems = true;
                }
            }
        }
    }
}
