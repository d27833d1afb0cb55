/*
 * Fills in an operation's id, summary, description, parameter details and standard responses from
 * the command or request payload type its action accepts. The payload type is found among the
 * action's parameters, and helper extensions derive the text from it. Each generated parameter is
 * then enriched from the payload property of the same name. Finally, responses are adjusted: a
 * CreatedResult<T> return becomes a 201 response with T's schema, and 400 and 404 entries are
 * added unless they are already present.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    class DeriveOperationMetadataFromPayloadsFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var methodInfo = context.MethodInfo;

            // SingleOrDefault throws if an action takes more than one command or request
            // parameter; when there is none, the operation keeps its generated metadata.
            var requestType = methodInfo.GetParameters()
                .Select(p => p.ParameterType)
                .Where(t => t.IsClosedTypeOf(typeof(ICommand<,>)) || t.IsClosedTypeOf(typeof(IRequest<,>)))
                .SingleOrDefault();
                  
            if (requestType is null)
            {
                return;
            }

            operation.OperationId = context.DeriveOperationId(operation, requestType);
            operation.Summary = context.DeriveSummary(operation, requestType);
            operation.Description = operation.DeriveOperationDescription(context, requestType);

            var mappedParameters = operation.Parameters ?? [];
            foreach (var parameter in mappedParameters)
            {
                var matchingProperty = requestType
                    .GetProperties()
                    .Where(p => p.Name.Equals(parameter.Name, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

                if (matchingProperty is not null)
                {
                    context.EnrichOpenApiParameterFrom(parameter, matchingProperty);
                }
            }

            operation.Responses ??= new OpenApiResponses();
            
            var responsePayloadType = methodInfo.ReturnType.UnwrapTaskOf();
            if (responsePayloadType.IsClosedTypeOf(typeof(CreatedResult<>)))
            {
                // TryAdd keeps any 201 entry that is already documented; the 200 entry is dropped
                // either way, so only the created response remains.
                operation.Responses.TryAdd("201",  new OpenApiResponse
                {
                    Description = "Created",
                    Content = new []{"application/json"}.ToDictionary(contentType => contentType, contentType => CreateResponseMediaType(responsePayloadType.GetGenericArguments().First(), context))
                });

                operation.Responses.Remove("200");
            }

            var badRequestResponse = typeof(Error);
            // The 400 body uses the schema generated for Error, registered in the shared schema
            // repository; the 404 entry below has a description only and no content.
            operation.Responses.TryAdd("400",  new OpenApiResponse
            {
                Description = "Bad request. Either the payload was not structurally valid or business rules did not permit the operation.",
                Content = new []{"application/json"}.ToDictionary(contentType => contentType, _ => CreateResponseMediaType(badRequestResponse, context))
            });

            operation.Responses.TryAdd("404",  new OpenApiResponse
            {
                Description = "Not found. One or more of the entities involved in the operation was not found."
            });
        }

        static OpenApiMediaType CreateResponseMediaType(Type responseType, OperationFilterContext context)
        {
            return new OpenApiMediaType
            {
                Schema = context.SchemaGenerator.GenerateSchema(responseType, context.SchemaRepository)
            };
        }
    }
}
