/*
 * Swashbuckle schema filter that hides the two platform hub space permissions from the generated
 * OpenAPI document. It removes them from the value list of the Permission enum schema. It also
 * removes them from the property names of any dictionary schema keyed by Permission, so neither
 * value is advertised to API clients.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class ExcludePlatformHubPermissionsFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            // The match is on the simple type name only, so any enum named Permission is treated
            // the same way.
            if (context.Type.IsEnum && context.Type.Name == nameof(Permission))
            {
                // Enum members are emitted as JSON string values, so only string entries equal
                // to the member name are removed.
                schema.Enum.RemoveWhere(v => v is JsonValue j && j.TryGetValue(out string s) && s == Permission.PlatformHubSpaceCreate.ToString());
                schema.Enum.RemoveWhere(v => v is JsonValue j && j.TryGetValue(out string s) && s == Permission.PlatformHubSpaceModify.ToString());
            }

            // Dictionary types are recognised by text. nameof yields "Dictionary", and a closed
            // generic's FullName embeds each type argument's full name, so Dictionary<Permission,
            // bool> matches both checks.
            if (context.Type.FullName != null && context.Type.FullName.Contains(nameof(Dictionary<string, string>)) && context.Type.FullName.Contains(typeof(Permission).ToString()))
            {
                // Dictionary schemas list permissions as property names equal to the member name.
                // Removing an absent key changes nothing, so schemas without these entries are
                // left as they are.
                schema.Properties.Remove(Permission.PlatformHubSpaceCreate.ToString());
                schema.Properties.Remove(Permission.PlatformHubSpaceModify.ToString());
            }
        }
    }
}
