using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Resources;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.Web.Infrastructure.Serialization
{
    internal class OctopusMvcJsonOptionsSetup : IConfigureOptions<MvcNewtonsoftJsonOptions>
    {
        readonly Func<IHttpContextAccessor> httpContextAccessorFactory;
        readonly JsonSerializerSettings serializerSettings;

        public OctopusMvcJsonOptionsSetup(JsonSerialization jsonSerialization, Func<IHttpContextAccessor> httpContextAccessorFactory)
        {
            this.httpContextAccessorFactory = httpContextAccessorFactory;
            // Note that there's no secret sauce here: we're not using the serializerSettings object here for anything other than to read some initial options,
            // which we'll store locally, and use to configure the options that MvcNewtonsoftJsonOptions uses for its JSON serialization configuration.
            serializerSettings = jsonSerialization.GetApiSerializerSettings();
        }

        public void Configure(MvcNewtonsoftJsonOptions options)
        {
            options.SerializerSettings.Formatting = serializerSettings.Formatting;
            // Adds the API converters without duplicating ones already present.
            options.SerializerSettings.Converters.AddRangeUnique(serializerSettings.Converters);

            options.SerializerSettings.ContractResolver = new DefaultContractResolver();
            // Any HrefConverter already registered is removed before ours is added, so only one
            // remains and it resolves links against the current request's path base.
            var hrefConverter = options.SerializerSettings.Converters.OfType<HrefConverter>().FirstOrDefault();

            if (hrefConverter is not null) //this is for tests baecause we override HrefConverter in tests
                options.SerializerSettings.Converters.Remove(hrefConverter);

            // The path base is read each time a value is serialized, not once, so links follow the
            // request being served. Serializing outside a request throws.
            options.SerializerSettings.Converters.Add(new HrefConverter(() =>
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                var httpContext = httpContextAccessorFactory().HttpContext;
                if (httpContext == null)
                {
                    throw new InvalidOperationException("HrefConverter invoked in a context where httpContextAccessorFactory could not get HttpContext");
                }

                return httpContext.Request.PathBase;
            }));
        }
    }
}
