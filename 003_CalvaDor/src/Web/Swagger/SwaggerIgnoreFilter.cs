/*
 * Strips from an object schema every property whose public CLR property carries [SwaggerIgnore],
 * matching schema keys to property names without regard to case so camel-cased keys are found.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;
using System.Text.Json.Nodes;
using Google.Apis.Util;
using CalvaDor.MessageContracts.Attributes;
using Octopus.TinyTypes;

namespace CalvaDor.Web.Swagger
{
    public class SwaggerIgnoreFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            // Primitive and array schemas have no properties and are skipped.
            if (schema?.Properties == null)
            {
                return;
            }

            // for every property in our schema object which is decoratd with [SwaggerIgnore]
            // remove that property from the schema properties
            foreach (var skipProperty in context.Type.GetProperties().Where(
                t => t.GetCustomAttribute<SwaggerIgnoreAttribute>() != null))
            {
                // If two schema keys differ only by case and both match, SingleOrDefault throws.
                var key = schema.Properties.Keys.SingleOrDefault(x =>
                    string.Equals(x, skipProperty.Name, System.StringComparison.OrdinalIgnoreCase));
                if (key != null)
                {
                    schema.Properties.Remove(key);
                }
            }
        }
    }
}
