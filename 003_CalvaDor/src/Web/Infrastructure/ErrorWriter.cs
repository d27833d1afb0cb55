using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Octopus.Core.Serialization;

namespace CalvaDor.Web.Infrastructure
{
    public class ErrorWriter : IErrorWriter
    {
        public void WriteToResponse(ErrorFeature error, HttpResponse response)
        {
            // Status and headers must be set before the body starts.
            response.StatusCode = error.StatusCode;

            foreach (var (key, value) in error.Headers)
            {
                response.Headers[key] = value;
            }

            response.ContentType = "application/json; charset=UTF-8";
            // Output stays open and unfinished JSON is not auto-closed, so the response stream
            // remains under the host's control.
            using var jsonWriter = new JsonTextWriter(new HttpResponseStreamWriter(response.Body, Encoding.UTF8))
            {
                CloseOutput = false,
                AutoCompleteOnClose = false
            };
            var serializerSettings = ConfigureSerializationSettings(response.HttpContext);
            var jsonSerializer = JsonSerializer.Create(serializerSettings);
            jsonSerializer.Serialize(jsonWriter, error.Error);
            // Flushing pushes the buffered text to the body before the writer is disposed.
            jsonWriter.Flush();
        }

        JsonSerializerSettings ConfigureSerializationSettings(HttpContext context)
        {
            var jsonSerializer = context.RequestServices.GetRequiredService<JsonSerialization>();
            // The href converter in these settings is removed and replaced below, so the API
            // settings must be a fresh copy for each call.
            var result = jsonSerializer.GetApiSerializerSettings();

            var hrefConverter = result.Converters.OfType<HrefConverter>().FirstOrDefault();
            // Missing converter is treated as a configuration error rather than serializing
            // without it.
            if (hrefConverter == null)
                throw new System.Exception("Couldn't find the HrefConverter in the list of JsonConverters");
            result.Converters.Remove(hrefConverter);

            // The ApiErrorMiddleware is not called within the 'app.Map' path and therefore there's no way to provide
            // the correct base path. The only known API that this impacts is the serialization for href values within
            // API error messages. So, we need to retrieve the base path from the request.
            result.Converters.Add(new HrefConverter(() => context.Request.PathBase));
            return result;
        }
    }
}
