/*
 * Drops the request body from the generated operation of any action whose endpoint metadata
 * carries NoBodyAttribute, whatever body was generated before.
 */
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class NoBodyOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var attributes = context.ApiDescription.ActionDescriptor.EndpointMetadata.OfType<NoBodyAttribute>();
            if (attributes.Any())
            {
                operation.RequestBody = null;
            }
        }
    }
}
