/*
 * Swagger operation filter that gives the path parameter named spaceIdentifier, matched
 * case-insensitively, a fixed description saying it takes an ID or a slug.
 */
using System;
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class AddSpaceIdentifierDescriptionParameterFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Null parameter lists and null entries are skipped, and only the first match is
            // changed.
            var spaceIdentifierParam = operation.Parameters?.FirstOrDefault(input => input?.In == ParameterLocation.Path && input.Name != null && input.Name.Equals("spaceIdentifier", StringComparison.OrdinalIgnoreCase));
            if (spaceIdentifierParam != null)
                spaceIdentifierParam.Description = "Identifier (ID or slug) of the space";
        }
    }
}
