/*
 * Removes the first query parameter named spaceId, compared ignoring case, from each operation.
 * Parameters in other locations are kept, and a null parameter list is skipped.
 */
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class RemoveSpaceIdQueryParameterFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var spaceIdentifierParameter = operation.Parameters?.FirstOrDefault(input => input is { In: ParameterLocation.Query } && input.Name != null && input.Name.Equals("spaceId", StringComparison.OrdinalIgnoreCase));
            if (spaceIdentifierParameter is not null)
            {
                operation.Parameters?.Remove(spaceIdentifierParameter);
            }
        }
    }
}
