/*
 * Documents a binary 200 response for actions that return a FileResult, either directly or inside
 * Task<T>. Attributes on the method and on its declaring controller are combined. If any
 * OpenApiResponseAttribute among them already documents a 2xx status, the operation is left alone.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class FileResponseOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (context.MethodInfo is null)
            {
                return;
            }

            var controllerActionAttributes = context.MethodInfo.DeclaringType?.GetCustomAttributes(true) ?? [];
            var methodAttributes = context.MethodInfo.GetCustomAttributes(true);

            var swaggerResponseAttributes = controllerActionAttributes.Union(methodAttributes).OfType<OpenApiResponseAttribute>();

            GenerateDefaultOkResponse(operation, context, swaggerResponseAttributes);
        }

        static void GenerateDefaultOkResponse(OpenApiOperation operation, OperationFilterContext context, System.Collections.Generic.IEnumerable<OpenApiResponseAttribute> swaggerResponseAttributes)
        {
            // Any status from 200 to 299 counts, so an explicit 201 or 204 also suppresses the
            // default.
            var hasExplicitSuccessDoc = swaggerResponseAttributes.Any(x => x.StatusCode is >= 200 and < 300);
            
            if (hasExplicitSuccessDoc)
            {
                return;
            }
            
            var type = context.MethodInfo!.ReturnType;
            if (type == null) return;

            // Only a Task<T> is unwrapped; for a plain Task the check runs on Task itself and
            // fails.
            var validFileResult = (type.IsClosedTypeOf(typeof(Task<>)) ? type.GenericTypeArguments[0] : type).IsAssignableTo<FileResult>();
            if (!validFileResult) return;

            var validFileResultSchema = new OpenApiSchema
            {
                Format = "binary",
                Type = JsonSchemaType.String
            };
            var validFileMediaType = new OpenApiMediaType
            {
                Schema = validFileResultSchema
            };

            operation.Responses ??= new OpenApiResponses();
            // The assignment replaces any 200 entry already generated, describing the body as a
            // string in binary format under application/octet-stream.
            operation.Responses[200.ToString()] = new OpenApiResponse
            {
                Description = "Success",
                Content = new System.Collections.Generic.Dictionary<string, OpenApiMediaType>()
                {
                    { "application/octet-stream", validFileMediaType }
                }
            };
        }
    }
}
