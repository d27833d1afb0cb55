/*
 * Swagger operation filter that documents a 304 Not Modified response for actions marked as able
 * to return it. Apply gathers the attributes on the action method and its declaring class and
 * picks out the response attributes. GenerateDefaultNotModifiedResponse then adds the response
 * only when none of those attributes already declares 304.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OpenApi;
using CalvaDor.Caching;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class DefaultNotModifiedResponseOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (context.MethodInfo == null) return;

            // A method without a declaring type contributes only its own attributes. Union also
            // drops duplicates from the combined sequence.
            var customAttributes = (context.MethodInfo.DeclaringType?.GetCustomAttributes(true) ?? [])
                .Union(context.MethodInfo.GetCustomAttributes(true));

            var swaggerResponseAttributes = customAttributes.OfType<OpenApiResponseAttribute>();

            GenerateDefaultNotModifiedResponse(operation, context, swaggerResponseAttributes);
        }

        static void GenerateDefaultNotModifiedResponse(OpenApiOperation operation,
                                                       OperationFilterContext context,
                                                       IEnumerable<OpenApiResponseAttribute> swaggerResponseAttributes)
        {
            var isNotModifiedResponseAlreadyDefined = swaggerResponseAttributes.Any(x => x.StatusCode == 304);
            if (isNotModifiedResponseAlreadyDefined) return;

            // Unlike the response check above, this looks for the marker interface only among the
            // method's own attributes, not its class's.
            var isSpecifiedToReturn304NotModified = context.MethodInfo.GetCustomAttributes(true)
                                                           .Cast<Attribute>()
                                                           .Any(x => x is IAllowEndpointsToReturn304NotModified);

            if (isSpecifiedToReturn304NotModified)
            {
                // Creates the response map if the operation has none yet, so the keyed assignment
                // below cannot hit null.
                operation.Responses ??= [];

                //This appears very hacky, but the OpenApi library is doing this when rendering the document.
                //When rendering the document, the http code is cast to a string. So we'll match that as the key, so it generates as expected.
                operation.Responses[304.ToString()] = new OpenApiResponse
                                                   {
                                                       Description = "Not Modified"
                                                   };
            }
        }
    }
}
