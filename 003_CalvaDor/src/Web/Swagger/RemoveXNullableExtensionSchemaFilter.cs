using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
	/*
	* JsonSchemaType is a Flags - which means the type could be multiple values.
	* In the case where the type is Nullable, and you remove it,
	* the type will be whatever values were left after stripping the Nullable option.
	* If that was the only value present in the JsonSchemaType enum, the type will be null,
	* which will fail code generation for OpenAPI as a single type is required.
	*/
   public class RemoveXNullableExtensionSchemaFilter :  ISchemaFilter
   {
	   /// <summary>
	   /// Clears the Null flag from the schema type. A type of String|Null becomes String.
	   /// </summary>
	   public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
	   {
			// Schema references and other IOpenApiSchema implementations are left unchanged.
			if (schema is not OpenApiSchema openApiSchema)
			{
				return;
			}
			// If it's nullable, remove the nullable type
			if (openApiSchema.Type.HasValue)
			{
				if (openApiSchema.Type.Value.HasFlag(JsonSchemaType.Null))
				{
					// If Null was the only flag, the value left here is zero, not a real type.
					openApiSchema.Type = openApiSchema.Type.Value & ~JsonSchemaType.Null;
				}
			}
	   }
   }
}
