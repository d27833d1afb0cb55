/*
 * Swagger operation filter that adds a default 200 response to actions with no 2xx status declared
 * by a response attribute on the method or its class. The return type is unwrapped from Task<T>.
 * Actions returning an IActionResult are left alone, a bare Task gets a Success response with no
 * content, and other types get an application/json schema. The description comes from the response
 * type of the first ICommand<,> or IRequest<,> interface found on the action's parameter types,
 * falling back to Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class DefaultOkResponseOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (context.MethodInfo == null) return;

            var declaredAttributes = context.MethodInfo.DeclaringType?.GetCustomAttributes(true) ?? [];
            var customAttributes = context.MethodInfo.GetCustomAttributes(true);

            var swaggerResponseAttributes = declaredAttributes
                .Union(customAttributes)
                .OfType<OpenApiResponseAttribute>();

            GenerateDefaultOkResponse(operation, context, swaggerResponseAttributes);
        }

        static void GenerateDefaultOkResponse(OpenApiOperation operation,
                                              OperationFilterContext context,
                                              IEnumerable<OpenApiResponseAttribute> swaggerResponseAttributes)
        {
            // Any declared status from 200 to 299 counts, so an attribute declaring 201 also
            // suppresses the default 200.
            var isResponseAlreadyDefined = swaggerResponseAttributes.Any(x => x.StatusCode is >= 200 and < 300);
            if (isResponseAlreadyDefined) return;

            var returnType = context.MethodInfo.ReturnType;
            if (returnType == null) return;

            // ActionResults are intentionally untyped. These need an method comment in order to document their return type
            var isAsync = returnType.IsClosedTypeOf(typeof(Task<>));
            // For example, Task<Foo> gives Foo, while a non-generic Task stays Task and is handled
            // just below.
            var responseType = isAsync ? returnType.GenericTypeArguments[0] : returnType;
            if (responseType.IsAssignableTo<IActionResult>()) return;

            operation.Responses ??= [];

            if (responseType == typeof(Task))
            {
                operation.Responses[200.ToString()] = new OpenApiResponse
                {
                    Description = "Success"
                };

                return;
            }


            //Note: there are cases where our command design is leveraging the backing generic types for responses, which results in the ugliness below.
            var summary = context.MethodInfo.GetParameters()
                .Select(p => p.ParameterType)
                .SelectMany(p => p.GetInterfaces().Select(intfType =>
                {
                    // Only generic interfaces are inspected. For the two matching definitions, the
                    // last generic argument is taken as the response message type.
                    var genericTypeDefinition = intfType.IsGenericType ? intfType.GetGenericTypeDefinition() : null;
                    if (genericTypeDefinition != null)
                    {
                        if (genericTypeDefinition == typeof(ICommand<,>) || genericTypeDefinition == typeof(IRequest<,>))
                        {
                            var responseMessageType = intfType.GetGenericArguments().Last();
                            return context.DeriveSummary(responseMessageType);
                        }
                    }
                    return null;
                }))
                .WhereNotNullOrWhiteSpace()
                .FirstOrDefault();

            // Indexing by the string "200" replaces any existing 200 entry instead of adding a
            // second one.
            operation.Responses[200.ToString()] = new OpenApiResponse
            {
                Description = summary ?? "Success",
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    {"application/json", CreateResponseMediaType(responseType, context) }
                }
            };
        }

        static OpenApiMediaType CreateResponseMediaType(Type responseType, OperationFilterContext context)
        {
            // The schema is generated against the context's SchemaRepository, which is shared
            // across the document being built.
            return new OpenApiMediaType
            {
                Schema = context.SchemaGenerator.GenerateSchema(responseType, context.SchemaRepository, null)
            };
        }
    }
}
