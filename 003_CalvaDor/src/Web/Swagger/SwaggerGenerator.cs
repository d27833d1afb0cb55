/*
 * Builds a Swagger document describing the web API from the Nancy route cache. Generate fills in
 * the document header: the title, the assembly informational version, a base path taken from the
 * first listen prefix, JSON output and three API key security schemes. It then walks every cached
 * route outside OpenApiModule, groups the routes by path and turns each route's OpenApiMetadata
 * into an operation. One SchemaRegistry is shared across all operations, so every parameter, body
 * and response type is collected into the document's sorted Definitions at the end.
 */
namespace CalvaDor.Web.Swagger
{
    using System;
    using Nancy.Routing;
    using Octopus.Core.Resources;
    using Octopus.Core.Resources.Swagger;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Octopus.Core.WebPortal;

    public static class SwaggerGenerator
    {
        public static SwaggerDocument Generate(IRouteCacheProvider routeCacheProvider, IWebConfigurationMemento webConfiguration)
        {
            var document = new SwaggerDocument
            {
                Info = new Info
                {
                    Title = "CalvaDor API",
                    Version = Assembly.GetAssembly(typeof(SwaggerGenerator)).GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion
                },

                BasePath = GetBasePathFromListener(webConfiguration.ListenPrefixes),

                Produces = new List<string>
                {
                    "application/json"
                },

                SecurityDefinitions = new Dictionary<string, SecurityScheme>
                {
                    {
                        "APIKeyHeader", new ApiKeyScheme
                        {
                            In = "header",
                            Name = ApiConstants.ApiKeyHttpHeaderName
                        }
                    },
                    {
                        "APIKeyQuery", new ApiKeyScheme
                        {
                            In = "query",
                            Name = "ApiKey"
                        }
                    },
                    {
                        "NugetApiKeyHeader", new ApiKeyScheme
                        {
                            In = "header",
                            Name = "X-NuGet-ApiKey"
                        }
                    }
                },

                ExternalDocs = new ExternalDocs
                {
                    Description = "Further API Documentation",
                    Url = "https://api-docs.example/ApiDocs"
                }
            };

            // Shared by every operation below; its Definitions are read only after all routes have
            // been processed.
            var schemaRegistry = new SchemaRegistry();

            // Flattens the cache, whose keys are module types, into the route descriptions held in
            // each entry's Item2, skipping routes from OpenApiModule.
            var routes =
                from r in routeCacheProvider.GetCache()
                where r.Key != typeof(OpenApiModule)
                from x in r.Value.Select(x => x.Item2)
                select x;

            var pathsByTag = new Dictionary<string, PathItem>();

            // Routes sharing a path, such as a GET and a DELETE on the same URL, become one
            // PathItem with one operation per method.
            foreach (var group in routes.ToLookup(x => x.Path))
            {
                var path = new PathItem();

                // Reassigned by each TryAddOperation call, so it holds the result for the last
                // non-ignored route in the group.
                var contributingOperation = false;

                foreach (var route in group.ToList())
                {
                    var metadata = route.Metadata.Retrieve<OpenApiMetadata>();

                    // Ignored routes add nothing, and a group whose routes are all ignored leaves
                    // contributingOperation false, so its path is omitted.
                    if (metadata.Ignore) continue;

                    var operation = new Operation
                    {
                        Description = metadata.Description,
                        OperationId = metadata.Descriptor
                    };

                    // Without a summary, a note is appended to the description saying the
                    // definition is incomplete.
                    if (metadata.IsSummarySet)
                        operation.Summary = metadata.Summary;
                    else
                        operation.Description += "\r\nNOTE: This definition is not complete. We will be adding more detail in future releases of Octopus.";

                    operation.Tags = new List<string> { metadata.Tag };

                    if (metadata.Parameters.Any())
                    {
                        if (operation.Parameters == null)
                            operation.Parameters = new List<IParameter>();

                        foreach (var parameter in metadata.Parameters)
                        {
                            // Non-body parameters take only the Type and Format of the registered
                            // schema, because Swagger 2.0 gives them no schema object.
                            var schema = schemaRegistry.GetOrRegister(parameter.Type);

                            var nonBody = new NonBodyParameter
                            {
                                Name = parameter.Name,
                                Description = parameter.Description,
                                In = parameter.In,
                                Required = parameter.Required,
                                Type = schema.Type,
                                Format = schema.Format
                            };

                            operation.Parameters.Add(nonBody);
                        }
                    }

                    if (metadata.BodyType != null)
                    {
                        if (operation.Parameters == null)
                            operation.Parameters = new List<IParameter>();

                        // The body parameter is added after any non-body parameters and is named
                        // after the CLR type.
                        var bodySchema = schemaRegistry.GetOrRegister(metadata.BodyType);

                        var body = new BodyParameter
                        {
                            Name = metadata.BodyType.Name,
                            Description = "The " + SchemaRegistry.FriendlyId(metadata.BodyType, false) + " resource to create",
                            Schema = bodySchema
                        };

                        operation.Parameters.Add(body);
                    }

                    foreach (var response in metadata.Responses)
                    {
                        var schema = response.Type != null ? schemaRegistry.GetOrRegister(response.Type) : null;

                        // Declaring content types with no response Type, as for a download, yields
                        // a schema of type file; each content type is added to the operation's
                        // produces list.
                        if (response.ContentTypes != null)
                        {
                            if (schema == null)
                                schema = new Schema
                                {
                                    Type = "file"
                                };
                            
                            foreach (var contentType in response.ContentTypes)
                                operation.AddProduces(contentType);
                        }

                        operation.AddResponse(response.Id, response.Description, schema);
                    }

                    // Operations with no declared responses still get a default response entry.
                    if (!metadata.Responses.Any())
                    {
                        operation.AddDefaultResponse();
                    }

                    if (metadata.NeedsAuthorization)
                    {
                        // The keys must match the SecurityDefinitions names above; the empty
                        // arrays list no scopes, since API key schemes have none.
                        operation.Security = new List<IDictionary<string, IEnumerable<string>>>
                    {
                        new Dictionary<string, IEnumerable<string>>
                        {
                            {"APIKeyHeader", new string[0] },
                            {"APIKeyQuery", new string[0] },
                            {"NugetApiKeyHeader", new string[0] }
                        }
                    };
                    }

                    contributingOperation = path.TryAddOperation(route.Method, operation);
                }

                if (contributingOperation)
                {
                    // pathsByTag is keyed by route path, not by tag.
                    pathsByTag[group.Key] = path;
                }
            }

            if (pathsByTag.Any())
            {
                // Paths are ordered by the first tag each PathItem reports, then copied into a
                // dictionary keyed by route path; with no contributing paths, Paths is left unset.
                document.Paths = pathsByTag
                    .OrderBy(p => p.Value.GetAllTags().First())
                    .ToDictionary(
                        p => p.Key,
                        p => p.Value);
            }

            // Definitions are sorted by key so schemas are listed alphabetically.
            document.Definitions = schemaRegistry.Definitions
                .OrderBy(def => def.Key)
                .ToDictionary(def => def.Key, def => def.Value);

            return document;
        }

        static string GetBasePathFromListener(string[] listeners)
        {
            if (listeners == null || listeners.Length == 0)
                return "/";

            try
            {
                return new Uri(listeners[0]).AbsolutePath;
            }
            catch
            {
                // Sometimes this property contains binding data and looks like
                // 0.0.0.0:80/
                return "/";
            }
        }
    }
}
