using System.Linq;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using CalvaDor.Web.Infrastructure.Serialization;

namespace CalvaDor.Web
{
    public static class SerializationMvcBuilderExtensionMethods
    {
        [UsedImplicitly]
        public static IMvcBuilder AddSerialization(this IMvcBuilder builder)
        {
            // Registers the Newtonsoft JSON input and output formatters, which the options below
            // look up with Single(), so this must run before them.
            builder.AddNewtonsoftJson();

            builder.AddMvcOptions(options =>
            {
                // Responses are written straight to the stream instead of being buffered in memory
                // first.
                options.SuppressOutputFormatterBuffering = true;

                // Only allow JSON output
                options.OutputFormatters.RemoveType<StringOutputFormatter>();
                // JSON Patch bodies are not accepted by any input formatter after this removal.
                options.InputFormatters.RemoveType<NewtonsoftJsonPatchInputFormatter>();

                // Remove all non-JSON value provider factories (e.g. FormValueProviderFactory)
                // so attempted JSON contract binding from query parameters/form payloads is denied.
                // This must be done on all active value providers, not just the ones defined in
                // Octopus.Core's MvcExtensionMethods, because the AppBuilder ConfigureMvc call
                // appears to happen after builder.AddValueProviderDtoBinding in the CalvaDor's Startup.cs.
                RemoveAllFormValueProviderFactories(options.ValueProviderFactories);

                // Note we force the JSON.NET default error response
                var jsonInputFormatter = options.InputFormatters.OfType<NewtonsoftJsonInputFormatter>().Single();
                // Added last, so it only sees content types that no earlier input formatter
                // accepted.
                options.InputFormatters.Add(new FallbackInputFormatter(jsonInputFormatter));
            });

            return builder;
        }

        /// <summary>
        /// Single() throws if any of the three factories is absent or registered twice, so startup
        /// fails rather than leaving a form source active.
        /// </summary>
        static void RemoveAllFormValueProviderFactories(System.Collections.Generic.ICollection<IValueProviderFactory> valueProviderFactories)
        {
            // Remove all instances of each of these types, there could be more than one:
            //   - FormValueProviderFactory
            //   - JQueryFormValueProviderFactory
            //   - FormFileValueProviderFactory

            // In our app the FormValueProviderFactory appears to be added but not the derived ones,
            // though although this is true while debugging it is not when we actually make a request
            // in a non-debug environment, so for safety we remove all three.

            var formValueProviderFactory = valueProviderFactories.OfType<FormValueProviderFactory>().Single();
            // Each factory is removed as soon as it is found; the next Single() then runs against
            // the shortened collection.
            valueProviderFactories.Remove(formValueProviderFactory);
            var jQueryFormValueProviderFactory = valueProviderFactories.OfType<JQueryFormValueProviderFactory>().Single();
            valueProviderFactories.Remove(jQueryFormValueProviderFactory);
            var formFileValueProviderFactory = valueProviderFactories.OfType<FormFileValueProviderFactory>().Single();
            valueProviderFactories.Remove(formFileValueProviderFactory);
        }
    }
}
