/*
 * Gives any type assignable to TinyType<string> a string schema that enumerates its public static
 * properties of its own type, listing those well-known instances as the allowed values.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using Octopus.TinyTypes;

namespace CalvaDor.Web.Swagger
{
    public class TinyTypeStaticPropertiesAsEnumsFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type.IsAssignableTo(typeof(TinyType<string>)))
            {
                if (schema is OpenApiSchema openApiSchema)
                {
                    openApiSchema.Type = JsonSchemaType.String;
                    // The enum holds the string form of each non-null instance; a type with no
                    // such properties gets an empty enum, and schemas that are not OpenApiSchema
                    // are left unchanged.
                    openApiSchema.Enum = context.Type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                        .Where(v => v.PropertyType == context.Type)
                        .Select(f => f.GetValue(null))
                        .Where(v => v != null)
                        .Select(v => JsonValue.Create(v!.ToString()))
                        .ToList<JsonNode>();
                }
            }
        }
    }
}
