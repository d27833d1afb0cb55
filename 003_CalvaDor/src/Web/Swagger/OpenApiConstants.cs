/*
 * Defines three API-key security schemes for OpenAPI documents, two read from headers and one from
 * the query string, plus the security requirements that point to them by id. Each scheme sits in
 * its own requirement object, so under OpenAPI rules any one of the three keys is enough to
 * satisfy the document's security.
 */
using System.Collections.Generic;
using Microsoft.OpenApi;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Swagger
{
    public static class OpenApiConstants
    {
        public static readonly OpenApiSecurityScheme APIKeyHeader = new()
        {
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.ApiKey,
            Name = ApiConstants.ApiKeyHttpHeaderName,
        };
        public static readonly OpenApiSecurityScheme APIKeyQuery = new()
        {
            In = ParameterLocation.Query,
            Type = SecuritySchemeType.ApiKey,
            Name = ApiConstants.ApiKeyQueryName,
        };
        public static readonly OpenApiSecurityScheme NugetApiKeyHeader = new()
        {
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.ApiKey,
            Name = ApiConstants.NugetApiKeyHeaderName,
        };
        public static readonly List<OpenApiSecurityRequirement> SecurityRequirements =
        [
            new()
            {
                // A reference is resolved by its id string, so each scheme has to be registered
                // under that same id.
                [new OpenApiSecuritySchemeReference(ApiKeyHeaderId)] = []
            },
            new()
            {
                [new OpenApiSecuritySchemeReference(APIKeyQueryId)] = []
            },
            new()
            {
                [new OpenApiSecuritySchemeReference(NugetApiKeyHeaderId)] = []
            }
        ];

        /// <summary>
        /// These are compile-time constants, so the list above can use them even though they are
        /// declared after it.
        /// </summary>
        public const string ApiKeyHeaderId = "APIKeyHeader";
        public const string APIKeyQueryId = "APIKeyQuery";
        public const string NugetApiKeyHeaderId = "NugetApiKeyHeader";
    }
}
