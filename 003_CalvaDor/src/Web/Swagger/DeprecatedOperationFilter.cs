/*
 * Marks an OpenAPI operation as deprecated when its action takes a command or request payload type
 * that carries ObsoleteAttribute, so obsolete payloads show up as deprecated endpoints in the
 * generated document.
 */
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.OpenApi;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class DeprecatedOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // An operation with no backing method has no parameters to inspect, so it is left
            // unchanged.
            if (context.MethodInfo == null)
            {
                return;
            }

            var parameterTypes = context.MethodInfo.GetParameters()
                .Where(parameterInfo => parameterInfo.ParameterType.IsClosedTypeOf(typeof(ICommand<,>))
                                        || parameterInfo.ParameterType.IsClosedTypeOf(typeof(IRequest<,>)));
            if (parameterTypes.ToList().Any(parameterInfo => parameterInfo.ParameterType.GetCustomAttribute<System.ObsoleteAttribute>() != null))
            {
                operation.Deprecated = true;
            }
        }
    }
}
