/*
 * Strips file-upload properties from a type's schema, removing them from both its properties and
 * its required list, and then drops the FileUploadRequest schema itself from the repository.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class FileUploadSchemaFilter : ISchemaFilter
    {
        public void Apply(Microsoft.OpenApi.IOpenApiSchema schema, SchemaFilterContext context)
        {
            var fileUploadProperties = context.Type.GetProperties()
                .Where(x => x.PropertyType.IsAssignableTo(typeof(FileUploadRequest)) ||
                            x.PropertyType.IsAssignableTo(typeof(IEnumerable<FileUploadRequest>)))
                .Select(x => x.Name).ToList();

            // Types without such properties return here, so the shared FileUploadRequest schema is
            // removed only when some type uses it.
            if (fileUploadProperties.Count == 0) return;

            foreach (var file in fileUploadProperties)
            {
                schema.Properties?.Remove(file);
                schema.Required?.Remove(file);
            }

            context.SchemaRepository.Schemas.Remove(typeof(FileUploadRequest).Name);
        }
    }
}
