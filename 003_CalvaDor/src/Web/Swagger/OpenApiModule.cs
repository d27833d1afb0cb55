/*
 * Serves the API's Swagger description at two anonymous GET routes, swagger.json and swagger.yaml.
 * Each route runs a nested responder that calls SwaggerGenerator.Generate with the route cache and
 * web configuration. It then serializes the same document either with Json.NET or with YamlDotNet.
 */
using System.IO;
using Nancy;
using Nancy.Responses;
using Nancy.Routing;
using Nancy.Serialization.JsonNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Swagger;
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Formatting = Newtonsoft.Json.Formatting;

namespace CalvaDor.Web.Swagger
{
    public class OpenApiModule : OctopusNancyModule
    {
        /// <summary>
        /// RouteScoping.System is passed to the base module. Both routes are marked
        /// AllowAnonymousAccess, so no login is needed to fetch the specification.
        /// </summary>
        public OpenApiModule()
            :base(RouteScoping.System)
        {
            Get["/swagger.json"] = () => CustomAction<SwaggerDocument, JsonApiSpecificationResponder>().WithDescription("Returns a Swagger definition file for the API.").AllowAnonymousAccess();
            Get["/swagger.yaml"] = () => CustomAction<SwaggerDocument, YamlApiSpecificationResponder>().WithDescription("Returns a Swagger definition file for the API.").AllowAnonymousAccess();
        }

        public class JsonApiSpecificationResponder : CustomActionResponder<JsonApiSpecificationResponder>
        {
            readonly IRouteCacheProvider routeCacheProvider;
            private readonly IWebConfigurationMemento webConfiguration;

            public JsonApiSpecificationResponder(IRouteCacheProvider routeCacheProvider, IWebConfigurationMemento webConfiguration)
            {
                this.routeCacheProvider = routeCacheProvider;
                this.webConfiguration = webConfiguration;
            }

            protected override Permission ActionLevelPermission => new Permission();

            protected override Response Execute()
            {
                // The document is regenerated from the current route cache on every request;
                // nothing is cached here.
                var document = SwaggerGenerator.Generate(routeCacheProvider, webConfiguration);
                // CamelCaseNamingStrategy(false, true) camel-cases property names even where a
                // name is set explicitly, but leaves dictionary keys untouched. Default and null
                // values are omitted, output is indented, and enums are written as their names.
                var jsonSerializer = new JsonNetSerializer(JsonSerializer.Create(new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy(false, true) },
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented,
                    Converters = { new StringEnumConverter() }
                }));

                return new JsonResponse(document, jsonSerializer);
            }
        }

        public class YamlApiSpecificationResponder : CustomActionResponder<YamlApiSpecificationResponder>
        {
            readonly IRouteCacheProvider routeCacheProvider;
            private readonly IWebConfigurationMemento webConfiguration;

            public YamlApiSpecificationResponder(IRouteCacheProvider routeCacheProvider, IWebConfigurationMemento webConfiguration)
            {
                this.routeCacheProvider = routeCacheProvider;
                this.webConfiguration = webConfiguration;
            }

            protected override Permission ActionLevelPermission => new Permission();

            protected override Response Execute()
            {
                var document = SwaggerGenerator.Generate(routeCacheProvider, webConfiguration);
                // Camel-cased names match the JSON output; no other serializer options are set.
                var serializer = new SerializerBuilder().WithNamingConvention(new CamelCaseNamingConvention()).Build();
                var yaml = serializer.Serialize(document);

                // Nancy's implicit conversion turns the string into a response body, and the
                // content type is then overwritten with text/x-yaml.
                var response = (Response)yaml;
                response.ContentType = "text/x-yaml";

                return response;
            }
        }
    }
}
