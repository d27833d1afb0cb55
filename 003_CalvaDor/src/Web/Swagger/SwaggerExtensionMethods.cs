/*
 * Configures Swashbuckle for the API. AddSwagger runs during service registration and sets up one
 * named document: schema ids come from SchemaIdSelector, wrapper types are mapped through
 * TinyTypeToJsonTypeMap, three API-key schemes are added, a chain of filters is registered, and
 * CachingSwaggerProvider is swapped in. UseSwagger serves that document as JSON and YAML, with
 * PreSerializeFilter adjusting each response. AddSwaggerUi mounts the UI and rewrites its index
 * page so its inline tags carry the request nonce.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.OpenApi;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Primitives;
using NodaTime;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Octopus.Shared.Util;
using CalvaDor.Web.Middleware;
using Octopus.Shared.Links;
using CalvaDor.MessageContracts.Attributes;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using System;
using System.Text;
using System.Reflection;
using Google.Apis.Util;
using Swashbuckle.AspNetCore.SwaggerUI;


namespace CalvaDor.Web.Swagger
{
    public static class SwaggerExtensionMethods
    {
        /// <summary>
        /// This name fills {documentName} in the route templates and is also appended to the
        /// configured server URI, so the advertised paths match only while the registered document
        /// is named "api".
        /// </summary>
        public const string DefaultSwaggerDocumentName = "api";

        /// <summary>
        /// UseSwagger attaches the returned hook to each endpoint, and it runs per request, so the
        /// store is queried on every serialization rather than once at startup.
        /// </summary>
        public static Action<OpenApiDocument, HttpRequest> PreSerializeFilter(IServerConfigurationStore configurationStore)
        {
            return (document, request) =>
            {
                document.ExternalDocs = new OpenApiExternalDocs { Description = "Further API Documentation", Url = new Uri(OctoLink.Create("ApiDocs")) };
                string GetServerUri()
                {
                    var host = configurationStore.GetServerUri();
                    if (!string.IsNullOrWhiteSpace(host) && Uri.TryCreate(host, UriKind.Absolute, out var serverUri))
                    {
                        return serverUri.AddPath(DefaultSwaggerDocumentName).ToString();
                    }
                    else if (!string.IsNullOrEmpty(request.PathBase.ToString()))
                    {
                        return $"{request.Scheme}://{request.Host.Value}{request.PathBase}/api";
                    }

                    return request.Scheme + "://" + request.Host.Value + "/api";
                }

                // NOTE: This causes Swashbuckle to write out the Servers item in the schema, declaring the way to get to the API
                document.Servers = new List<OpenApiServer> { new OpenApiServer { Url = GetServerUri() } };
                // This is a hack to make Swashbuckle sort on Schemas... the next few lines could be removed without
                // any ill effects, but the Api explorer output would look different between versions ( perhaps beneficially)
                document.Components ??= new OpenApiComponents();
                // Each concrete OpenApiSchema gets its Properties re-sorted with a
                // case-insensitive ordinal comparer, and then the schema map itself is sorted the
                // same way, so output order does not depend on generation order. Other entries are
                // kept as they are, and a null Schemas stays null.
                document.Components.Schemas = document.Components.Schemas?.ToDictionary(kvp => kvp.Key, kvp =>
                        {
                            if (kvp.Value is OpenApiSchema schemaToSort)
                            {
                                schemaToSort.Properties = schemaToSort.Properties?.ToSortedDictionary(StringComparer.OrdinalIgnoreCase);
                            }

                            return kvp.Value;
                        })?
                    .ToSortedDictionary(StringComparer.OrdinalIgnoreCase);
            };
        }

        /// <summary>
        /// The Swagger middleware is mounted twice so the same document is served as ".json" and
        /// ".yaml", both serialized as OpenAPI 2.0. GetRequiredService throws at startup if the
        /// store is not registered.
        /// </summary>
        public static IApplicationBuilder UseSwagger(this IApplicationBuilder builder)
        {
            var configStore = builder.ApplicationServices.GetRequiredService<IServerConfigurationStore>();
            return builder.UseSwagger(b =>
            {
                b.RouteTemplate = "{documentName}/swagger.json";
                b.OpenApiVersion = OpenApiSpecVersion.OpenApi2_0;
                b.PreSerializeFilters.Add(PreSerializeFilter(configStore));
            }).UseSwagger(b =>
            {
                b.RouteTemplate = "{documentName}/swagger.yaml";
                b.OpenApiVersion = OpenApiSpecVersion.OpenApi2_0;
                b.PreSerializeFilters.Add(PreSerializeFilter(configStore));
            });
        }

        /// <summary>
        /// Swashbuckle applies filters of each kind in the order they are added below, so
        /// reordering these lines can change the generated document.
        /// </summary>
        public static IMvcBuilder AddSwagger(this IMvcBuilder builder, string swaggerDocumentName)
        {
            builder.Services.AddSwaggerGen(c =>
            {
                c.UseInlineDefinitionsForEnums();
                c.SwaggerDoc(swaggerDocumentName, new OpenApiInfo { Version = OctopusApplication.VersionString, Title = "CalvaDor API" });
                c.CustomSchemaIds(SchemaIdSelector);
                c.DescribeAllParametersInCamelCase();
                c.TagActionsBy(description => description.GetControllerActionTags());
                c.OrderActionsBy(TagThenHttpMethod);

                // Each call adds a separate global requirement, so in the document any one of
                // these three keys satisfies an operation.
                c.AddSecurityDefinitionAndRequirement("APIKeyHeader", SecuritySchemeType.ApiKey, ParameterLocation.Header, ApiConstants.ApiKeyHttpHeaderName);
                c.AddSecurityDefinitionAndRequirement("APIKeyQuery", SecuritySchemeType.ApiKey, ParameterLocation.Query, ApiConstants.ApiKeyQueryName);
                c.AddSecurityDefinitionAndRequirement("NugetApiKeyHeader", SecuritySchemeType.ApiKey, ParameterLocation.Header, ApiConstants.NugetApiKeyHeaderName);

                // These calls map wrapper types, Href and DateTimeZone to primitive schemas, so
                // clients see strings or integers instead of object definitions.
                c.UnboxTinyTypes();
                c.UnboxHrefs();
                c.UnboxDateTimeZone();

                c.EnableAnnotations();
                c.OperationFilter<FileResponseOperationFilter>();
                c.OperationFilter<DefaultOkResponseOperationFilter>();
                c.OperationFilter<DefaultNotModifiedResponseOperationFilter>();
                c.OperationFilter<FixJsonContentTypesFilter>();
                c.OperationFilter<SpecifyDefaultOperationIdForExtensionsFilter>();
                c.OperationFilter<PromoteGetMethodPayloadsToRouteAndQueryStringParametersFilter>();
                c.OperationFilter<RemovePayloadBodiesWhenAllPropertiesAreAlreadySatisfiedFilter>();
                c.OperationFilter<DeriveOperationMetadataFromPayloadsFilter>();
                c.ParameterFilter<DeriveParameterMetadataFromPayloadsFilter>();
                c.OperationFilter<OpenApiResponseFilter>();
                c.OperationFilter<DeprecatedOperationFilter>();
                c.DocumentFilter<RemoveRedundantBasePathFromAspNetUriFilter>();
                c.DocumentFilter<RectifyOperationIdsFilter>(); // This filter has to be run before any other changes to operation ids
                c.DocumentFilter<FixAccountTypesSchemaFilter>();
                c.DocumentFilter<RememberToOrderYourSwagFilter>();
                c.DocumentFilter<EnsureUniqueProjectAndGitRefPathOperationId>();
                c.ParameterFilter<SetRequiredFromRequiredAnnotationFilter>();
                c.ParameterFilter<FlattenNestedParametersFilter>();
                c.OperationFilter<RemoveSpaceIdQueryParameterFilter>();
                c.OperationFilter<AddSpaceIdentifierDescriptionParameterFilter>();
                c.SchemaFilter<SetMaxLengthFromTinyTypeMaxLengthAnnotationFilter>();
                c.SchemaFilter<ReadOnlyReferenceCollectionHasUniqueItemsFilter>();
                c.SchemaFilter<TinyTypeStaticPropertiesAsEnumsFilter>();
                c.SchemaFilter<SwaggerIgnoreFilter>();
                c.DocumentFilter<SwaggerIgnoreDocumentFilter>();
                c.DocumentFilter<FixDuplicateOperationIdsFilter>();
                c.SchemaFilter<FileUploadSchemaFilter>();
                c.RequestBodyFilter<ExcludeFileUploadDefinitionsRequestBodyFilter>();
                c.OperationFilter<NoBodyOperationFilter>();
                c.SchemaFilter<RemoveXNullableExtensionSchemaFilter>();
            });

            builder.Services.AddSwaggerGenNewtonsoftSupport();

            // Replace drops the ISwaggerProvider registration and adds CachingSwaggerProvider, so
            // both endpoints obtain documents through it.
            builder.Services.Replace(ServiceDescriptor.Transient<Swashbuckle.AspNetCore.Swagger.ISwaggerProvider, CachingSwaggerProvider>());

            return builder;
        }

        /// <summary>
        /// The sort key is the first tag, then "__", then the verb's index in the list below. A
        /// POST tagged Projects gives "Projects__1". A verb not listed, such as HEAD, a null
        /// method, or a case mismatch gives index -1.
        /// </summary>
        static string TagThenHttpMethod(ApiDescription description)
        {
            // Warning - this gets run multiple times - so it needs to be idempotent
            List<string> allVerbsInOrder = new List<string>()
            {
                HttpMethods.Get,
                HttpMethods.Post,
                HttpMethods.Put,
                HttpMethods.Delete,
                HttpMethods.Options,
                HttpMethods.Patch,
                HttpMethods.Trace
            };
            return $"{description.GetControllerActionTags().First()}__{allVerbsInOrder.IndexOf(description.HttpMethod)}";
        }

        /// <summary>
        /// For each scanned type closed over TinyType&lt;&gt; whose underlying value type is in
        /// TinyTypeToJsonTypeMap, the mapping hands out a copy per call rather than the shared
        /// entry. Other wrappers fall back to default generation.
        /// </summary>
        static void UnboxTinyTypes(this SwaggerGenOptions options)
        {
            AppDomainScanner.OctopusTypes.Where(t => t.IsClosedTypeOf(typeof(TinyType<>)))
                .Do(t =>
                {
                    var underlyingType = t.UnderlyingValueType();
                    if (TinyTypeToJsonTypeMap.TryGetValue(underlyingType, out var tinyTypeSchema))
                    {
                        options.MapType(t, () => tinyTypeSchema.CreateShallowCopy());
                    }
                })
                .Done();
        }

        static void UnboxHrefs(this SwaggerGenOptions options)
        {
            options.MapType(typeof(Href), () => new OpenApiSchema { Type = JsonSchemaType.String });
        }

        static void UnboxDateTimeZone(this SwaggerGenOptions options)
        {
            options.MapType(typeof(DateTimeZone), () => new OpenApiSchema { Type = JsonSchemaType.String });
        }

        /// <summary>
        /// Ids are built recursively. Non-generic types have "[]" replaced, so Foo[] becomes
        /// "FooArray". ResourceCollection&lt;ProjectResource&gt; becomes
        /// "ProjectResourceCollection". Other generics join their arguments' ids and add the name
        /// without its arity suffix, so Dictionary&lt;string,int&gt; becomes
        /// "StringInt32Dictionary". Arrays are not constructed generics, so List&lt;Foo&gt;[]
        /// yields "List`1Array".
        /// </summary>
        private static string SchemaIdSelector(Type modelType)
        {
            if (!modelType.IsConstructedGenericType)
                return modelType.Name.Replace("[]", "Array");

            var prefix = modelType.GetGenericTypeDefinition()
                == typeof(ResourceCollection<>)
                    ? SchemaIdSelector(modelType.GetGenericArguments().First()) + "Collection"
                    : modelType.GetGenericArguments().Select(SchemaIdSelector).Aggregate((previous, current) => previous + current) + modelType.Name.Split('`').First();

            return prefix;
        }

        /// <summary>
        /// The Swagger UI index page is rewritten to include the nonce value as a script and style attribute so it is
        /// allowed by the CSP policy. We'll have to be mindful of any major version upgrades to swashbuckle.
        /// </summary>
        public static IApplicationBuilder AddSwaggerUi(this IApplicationBuilder builder)
        {
            var options = new SwaggerUIOptions();

            // add auto detect URI for the openapi spec based off of what we're hosted as
            var host = builder.ApplicationServices.GetService<IServerConfigurationStore>()
                       ?? throw new ApplicationException(
                           $"Unable to resolve {nameof(IServerConfigurationStore)}");

            // This relative fallback is used when no valid absolute server URI is configured, and
            // the browser resolves it against the UI page's host.
            var openApiDocUri = new Uri("/api/swagger.json", UriKind.Relative);
            // The value is read once when the pipeline is built, unlike PreSerializeFilter, which
            // reads it on every request.
            var hostString = host.GetServerUri();
            if (!string.IsNullOrWhiteSpace(hostString)
                && Uri.TryCreate(hostString, UriKind.Absolute, out var uri))
            {
                // AddPath appends the document name and "/swagger.json" to the configured URI,
                // matching the JSON route registered in UseSwagger.
                openApiDocUri = uri.AddPath(DefaultSwaggerDocumentName).AddPath("/swagger.json");
            }

            options.SwaggerEndpoint(openApiDocUri.ToString(), "CalvaDor API");
            options.RoutePrefix = "swaggerui";

            // The only alteration to this below is the addition of the nonce values
            var originalIndexStreamFactory = options.IndexStream;
            // The default factory is captured first; reading options.IndexStream inside this
            // lambda would call the wrapper itself and recurse.
            options.IndexStream = () =>
            {
                using var stream = originalIndexStreamFactory.Invoke();
                using var reader = new StreamReader(stream);
                var htmlContent = reader.ReadToEnd();

                // return null if not able to get IHttpContextAccessor or the nonce return empty string
                var nonce = builder.ApplicationServices.GetService<IHttpContextAccessor>()?.HttpContext?.GetNonce() ?? "";
                // Only bare "<script>" and "<style>" tags, matched case-insensitively, gain the
                // nonce; tags that already have attributes, such as <script src=...>, are left
                // unchanged.
                var modifiedHtmlContent = htmlContent
                    .Replace("<script>", $"<script nonce=\"{nonce}\">", StringComparison.OrdinalIgnoreCase)
                    .Replace("<style>", $"<style nonce=\"{nonce}\">", StringComparison.OrdinalIgnoreCase);

                var modifiedStream = new MemoryStream(Encoding.UTF8.GetBytes(modifiedHtmlContent));
                return modifiedStream;
            };

            builder.UseSwaggerUI(options);

            return builder;
        }

        /// <summary>
        /// Only these three underlying types are mapped, and Guid-backed wrappers become strings
        /// with the "uuid" format.
        /// </summary>
        private static readonly Dictionary<Type, OpenApiSchema> TinyTypeToJsonTypeMap = new()
        {
            { typeof(int), new OpenApiSchema { Type = JsonSchemaType.Integer } },
            { typeof(string), new OpenApiSchema { Type = JsonSchemaType.String } },
            { typeof(Guid), new OpenApiSchema { Type = JsonSchemaType.String, Format = "uuid" } }
        };
    }
}
