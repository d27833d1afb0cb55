using System;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger;

/// <summary>
/// Builds <see cref="OpenApiDocument"/> instances to be exposed as JSON endpoints and caches them.
/// </summary>
public class CachingSwaggerProvider : ISwaggerProvider
{
    private readonly IMemoryCache cache;
    private readonly SwaggerGenerator swaggerGenerator;

    public CachingSwaggerProvider(
        IOptions<SwaggerGeneratorOptions> optionsAccessor,
        IApiDescriptionGroupCollectionProvider apiDescriptionsProvider,
        ISchemaGenerator schemaGenerator,
        IMemoryCache cache)
    {
        this.cache = cache;
        swaggerGenerator = new SwaggerGenerator(optionsAccessor.Value, apiDescriptionsProvider, schemaGenerator);
    }

    /// <inheritdoc />
    public OpenApiDocument GetSwagger(string documentName, string? host, string? basePath)
    {
        // The key includes all arguments, so each document name, host and base path
        // combination is cached separately until it expires.
        var document = cache.GetOrCreate(GetCacheKey(documentName, host, basePath), cacheEntry =>
        {
            // Sliding expiry: the document is only rebuilt after an hour with no requests.
            cacheEntry.SlidingExpiration = TimeSpan.FromHours(1);
            return swaggerGenerator.GetSwagger(documentName, host, basePath);
        })!;

        return document;
    }

    private string GetCacheKey(string documentName, string? host, string? basePath) => $"CalvaDor.Swagger.OpenApiDocument|{documentName}|{host}|{basePath}";
}
