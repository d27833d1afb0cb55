/*
 * Rewrites GET operations so that the command or request object an action receives appears as
 * separate parameters instead of a body. For GET actions it drops the request body and finds the
 * single parameter whose type closes ICommand<,> or IRequest<,>. It then removes that parameter
 * and its schema. Finally it adds one query parameter per payload property that is not already
 * present and not marked SwaggerIgnore, using OpenApiDocumentationExtensionMethods to build each
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.OpenApi;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// The legacy swagger definitions for HttpGet methods defined a ‘payload’ object which is sort of right but not really in terms of the DOTNET core Swagger normalisation and our front end clients
    /// This filter converts the command/request into route/query-string parameters instead.
    /// </summary>
    class PromoteGetMethodPayloadsToRouteAndQueryStringParametersFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (!IsHttpGet(context.MethodInfo))
                return;

            // The body is removed for every GET action, even when no payload parameter is found
            // below.
            operation.RequestBody = null;

            // More than one parameter of a matching type makes SingleOrDefault throw.
            var payloadType = context.MethodInfo
                .GetParameters()
                .Select(p => p.ParameterType)
                .Where(t => t.IsClosedTypeOf(typeof(ICommand<,>)) || t.IsClosedTypeOf(typeof(IRequest<,>)))
                .SingleOrDefault();

            if (payloadType is null)
                return;

            var parameters = operation.Parameters;
            if (parameters is null)
                parameters = operation.Parameters = new List<IOpenApiParameter>();

            var methodParameter = context.MethodInfo
                .GetParameters()
                .Where(p => p.ParameterType == payloadType)
                .Single();

            // The generated parameter is matched by the C# parameter name, ignoring case.
            var swaggerParameter = parameters
                .SingleOrDefault(sp => sp.Name is not null && sp.Name.Equals(methodParameter.Name, StringComparison.OrdinalIgnoreCase));

            // Remove this because we'll be promoting it to route/querystring parameters
            if (swaggerParameter is not null)
            {
                parameters.Remove(swaggerParameter);
                if (swaggerParameter.Schema is OpenApiSchemaReference schemaReference && schemaReference.Reference?.Id != null)
                    context.SchemaRepository.Schemas.Remove(schemaReference.Reference.Id);
            }
            else
            {
                // When no generated parameter matched, the schema keyed by the payload type's
                // short name is removed instead.
                context.SchemaRepository.Schemas.Remove(methodParameter.ParameterType.Name);
            }

            // Properties are filtered by IsPayloadProperty and sorted by name, so new query
            // parameters follow any existing ones in alphabetical order.
            var payloadProperties = payloadType
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.IsPayloadProperty(payloadType))
                .OrderBy(p => p.Name)
                .ToArray();

            foreach (var property in payloadProperties)
            {
                // Skips properties already present as parameters; because case is ignored, a
                // parameter named id blocks a property named Id.
                if (parameters.Any(p => p.Name is not null && p.Name.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
                    continue;

                if (property.GetCustomAttributes<SwaggerIgnoreAttribute>().Any())
                    continue;

                var openApiParameter = context.CreateOpenApiParameterFrom(property);
                parameters.Add(openApiParameter);
            }
        }

        private static bool IsHttpGet(MethodInfo methodInfo)
        {
            // Reads only the attributes declared on the method, and treats it as GET when it has
            // HttpGet or any HttpMethodAttribute that lists GET.
            var endpointMetadataAttributes = methodInfo.GetCustomAttributes().ToArray();

            if (endpointMetadataAttributes.OfType<HttpGetAttribute>().Any())
                return true;

            if (endpointMetadataAttributes.OfType<HttpMethodAttribute>()
                .Any(attr => attr.HttpMethods.Any(method => method.Equals("GET", StringComparison.InvariantCultureIgnoreCase))))
                return true;

            return false;
        }
    }
}
