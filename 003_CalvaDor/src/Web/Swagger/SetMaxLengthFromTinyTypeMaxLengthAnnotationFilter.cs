/*
 * Copies the length from a TinyTypeMaxLengthAttribute on the member behind a schema into that
 * schema's MaxLength. Schemas with no member, such as whole types, and schemas that are not
 * OpenApiSchema instances are left unchanged.
 */
using System.Linq;
using System.Reflection;
using CalvaDor.MessageContracts.Validation;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class SetMaxLengthFromTinyTypeMaxLengthAnnotationFilter : ISchemaFilter
    {
        public void Apply(Microsoft.OpenApi.IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.MemberInfo != null && schema is Microsoft.OpenApi.OpenApiSchema openApiSchema)
            {
               // SingleOrDefault throws if the member carries more than one such attribute; with
               // none, the schema keeps whatever MaxLength it already had.
               var tinyTypeMaxLengthAttribute = context.MemberInfo
                                                        .GetCustomAttributes<TinyTypeMaxLengthAttribute>()
                                                        .SingleOrDefault();
               if (tinyTypeMaxLengthAttribute != null)
                    {
                        openApiSchema.MaxLength = tinyTypeMaxLengthAttribute.Length;
                    }
                }
        }
    }
}
