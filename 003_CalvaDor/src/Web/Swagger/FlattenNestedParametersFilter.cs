using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// When a query string uses a nested object, Swagger includes the nested
    /// parameter seperated by a <code>.</code>. When using this UI to send
    /// it ends up being URI Encoded making it invalid as a query string
    /// because the parameters are <code>Context%2Ecorrelationtype</code>
    /// instead of <code>Context.correlationType</code>.
    /// This filter removes the nested object and lists the deserialised
    /// parameter instead.
    ///
    /// https://github.com/domaindrivendev/Swashbuckle.AspNetCore/issues/532
    /// </summary>
    public class FlattenNestedParametersFilter : IParameterFilter
    {
        const string Separator = ".";

        /// <summary>
        /// Only concrete OpenApiParameter instances are renamed; other parameter kinds pass through
        /// untouched.
        /// </summary>
        public void Apply(IOpenApiParameter parameter, ParameterFilterContext context)
        {
            if (parameter is not OpenApiParameter operationFilterParameter)
                return;

            var name = operationFilterParameter.Name;
            if (name is not null && name.Contains(Separator))
            {
                // Keeps only the segment after the last separator, so "Context.correlationType"
                // becomes "correlationType". Two nested properties with the same last segment
                // would end up with the same name.
                operationFilterParameter.Name = name.Split(Separator).Last();
            }
        }
    }
}
