/*
 * Marks a parameter as required when the property it was bound from carries RequiredAttribute. It
 * only ever sets Required to true and never clears it.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
namespace CalvaDor.Web.Swagger
{
	public class SetRequiredFromRequiredAnnotationFilter : IParameterFilter
	{
		public void Apply(IOpenApiParameter parameter, ParameterFilterContext context)
		{
			if (context.PropertyInfo != null && parameter is OpenApiParameter openApiparameter)
			{
				if (context.PropertyInfo.GetCustomAttributes<RequiredAttribute>().SingleOrDefault() != null)
				{
					openApiparameter.Required = true;
				}
			}
		}
	}
}
