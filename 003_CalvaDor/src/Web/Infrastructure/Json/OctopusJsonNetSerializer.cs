/*
 * Builds a Json.NET serializer for a single request. It starts from the default serializer
 * settings and replaces their HrefConverter with one whose base URL is the request's base path.
 * Because the settings are built per context, links written into responses are rooted at the path
 * the request arrived under.
 */
using System;
using System.Linq;
using Nancy;
using Nancy.Serialization.JsonNet;
using Newtonsoft.Json;
using Octopus.Core.Serialization;

namespace CalvaDor.Web.Infrastructure.Json
{
    public sealed class OctopusJsonNetSerializer : JsonNetSerializer
    {
        public OctopusJsonNetSerializer(NancyContext context)
            : base(JsonSerializer.Create(ConfigureSerializationSettings(context)))
        {
        }

        private static JsonSerializerSettings ConfigureSerializationSettings(NancyContext currentRequest)
        {
            var settings = JsonSerialization.GetDefaultSerializerSettings();
            
            var hrefConverter = settings.Converters.OfType<HrefConverter>().FirstOrDefault();
            if (hrefConverter == null)
                throw new Exception("Couldn't find the HrefConverter in the list of JsonConverters");

            settings.Converters.Remove(hrefConverter);
            settings.Converters.Add(new HrefConverter(
                new BaseUrlResolver(currentRequest.Request.Url.BasePath).GetBaseUrl));

            return settings;
        }

        public class BaseUrlResolver
        {
            private readonly string basePath;

            public BaseUrlResolver(string basePath)
            {
                this.basePath = basePath;
            }

            public string GetBaseUrl()
            {
                return basePath;
            }
        }
    }
}
