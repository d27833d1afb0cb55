/*
 * Adds a named API-key style security scheme, plus a global requirement that references it, so
 * every operation lists that scheme as an accepted credential.
 */
using Microsoft.OpenApi;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public static class SwaggerGenOptionsSecurityDefinitionExtensionMethods
    {
        public static void AddSecurityDefinitionAndRequirement(this SwaggerGenOptions c, string definitionName,
            SecuritySchemeType schemeType, ParameterLocation parameterLocation, string parameterName)
        {
            c.AddSecurityDefinition(definitionName, new OpenApiSecurityScheme
            {
                Type = schemeType,
                In = parameterLocation,
                Name = parameterName
            });
            // The requirement is built per document so the reference resolves against that
            // document, and the empty list holds no scopes, as non-OAuth schemes need.
            c.AddSecurityRequirement(doc => new OpenApiSecurityRequirement()
            {
                [new OpenApiSecuritySchemeReference(definitionName, doc)] = new List<string>()
            });
        }
    }
}
