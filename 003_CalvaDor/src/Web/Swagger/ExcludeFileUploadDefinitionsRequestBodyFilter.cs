/*
 * Drops the body type's schema from the repository when any of its properties holds a
 * FileUploadRequest or a sequence of them.
 */
using System;
using System.Linq;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class ExcludeFileUploadDefinitionsRequestBodyFilter : IRequestBodyFilter
    {
        public void Apply(Microsoft.OpenApi.IOpenApiRequestBody requestBody, RequestBodyFilterContext context)
        {
            if (!IsFileUploadCommand(context.BodyParameterDescription.Type)) return;

            // Removal is by the type's short Name; if the schema is stored under another key,
            // nothing is removed.
            context.SchemaRepository.Schemas.Remove(context.BodyParameterDescription.Type.Name);
        }

        private static bool IsFileUploadCommand(Type type)
        {
            return type.GetProperties().Any(p =>
                p.PropertyType.IsAssignableTo(typeof(FileUploadRequest)) ||
                p.PropertyType.IsAssignableTo(typeof(System.Collections.Generic.IEnumerable<FileUploadRequest>)));
        }
    }
}
