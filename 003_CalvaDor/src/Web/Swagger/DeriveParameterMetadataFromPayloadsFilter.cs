/*
 * Enriches each generated parameter from the property it was bound from, using the same helper the
 * operation filter calls; parameters with no backing property are skipped.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class DeriveParameterMetadataFromPayloadsFilter : IParameterFilter
    {
        public void Apply(IOpenApiParameter parameter, ParameterFilterContext context)
        {
            var propertyInfo = context.PropertyInfo;
            if (propertyInfo is null)
            {
                return;
            }
            context.EnrichOpenApiParameterFrom(parameter, propertyInfo);
        }
    }
}
