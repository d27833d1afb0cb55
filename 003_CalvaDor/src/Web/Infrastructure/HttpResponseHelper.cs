/*
 * Writes JSON error bodies directly onto an ASP.NET Core response for unauthenticated and
 * bad-request failures. Both public paths wrap the message in an Error with empty Errors and
 * ParsedHelpLinks. WriteErrorToResponse then sets status and content type and serializes using the
 * API serializer settings. Before serializing, those settings have their HrefConverter replaced
 * with one bound to the current request's PathBase, so links in the error match the path the app
 * is mounted on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Resources;
using CalvaDor.Extensibility.Web.Api;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace CalvaDor.Web.Infrastructure
{
    public class HttpResponseHelper : IHttpResponseHelper
    {
        /// <summary>
        /// A pooled char buffer source lent to every JsonTextWriter this instance creates, so
        /// repeated error writes reuse buffers.
        /// </summary>
        readonly IArrayPool<char> arrayPool = new JsonNetArrayPool();
        private readonly JsonSerialization jsonSerialization;

        public HttpResponseHelper(JsonSerialization jsonSerialization)
        {
            this.jsonSerialization = jsonSerialization;
        }

        /// <summary>
        /// The default reason is used when callers pass none.
        /// </summary>
        public void Unauthorized(HttpResponse response, string reason = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled. Please contact your Octopus administrator.")
        {
            // One challenge per accepted scheme, both with the request host as realm. Host.Host
            // excludes any port, so a request to a host on port 8080 gets a realm without ":8080".
            var apiKeyChallenge = $"OctopusApiKey realm=\"{response.HttpContext.Request.Host.Host}\"";
            var bearerChallenge = $"Bearer realm=\"{response.HttpContext.Request.Host.Host}\"";
            // Setting StringValues with two entries emits two WWW-Authenticate values rather than
            // one joined string.
            response.Headers.WWWAuthenticate = new StringValues(new[] {apiKeyChallenge, bearerChallenge});
            WriteErrorToResponse(response, (int)HttpStatusCode.Unauthorized, ToErrorResponse(reason));
        }

        /// <summary>
        /// Despite its name, the status is a parameter, so callers can send any code with the same
        /// error body shape.
        /// </summary>
        public void BadRequest(HttpResponse response, string errorMessage, HttpStatusCode statusCode = HttpStatusCode.BadRequest)
        {
            WriteErrorToResponse(response, (int) statusCode, ToErrorResponse(errorMessage));
        }

        public void WriteErrorToResponse(HttpResponse response,
            int statusCode, Error error)
        {
            // CloseOutput false keeps response.Body open when the writer is disposed.
            // AutoCompleteOnClose false stops disposal from appending closing tokens to incomplete
            // JSON.
            using (var jsonTextWriter = new JsonTextWriter(new HttpResponseStreamWriter(response.Body, Encoding.UTF8))
                   {
                       CloseOutput = false,
                       ArrayPool = arrayPool,
                       AutoCompleteOnClose = false
                   })
            {
                // Status and content type must be set before anything is written, since headers
                // can't change once the body has started.
                response.StatusCode = statusCode;
                response.ContentType = "application/json; charset=UTF-8";

                // A new serializer is built per call because its settings depend on this request's
                // PathBase.
                JsonSerializer serializer = JsonSerializer.Create(ConfigureSerializationSettings(response.HttpContext));

                serializer.Serialize(jsonTextWriter, error);
                // Flush pushes buffered text through the stream writer into the body before the
                // using block disposes the writer.
                jsonTextWriter.Flush();
            }
        }

        /// <summary>
        /// Errors and ParsedHelpLinks are set to empty arrays, so the serialized body shows empty
        /// lists for both.
        /// </summary>
        private static Error ToErrorResponse(string errorMessage)
        {
            return new Error(errorMessage)
            {
                Errors = Array.Empty<string>(),
                ParsedHelpLinks = Array.Empty<string>()
            };
        }
        
        JsonSerializerSettings ConfigureSerializationSettings(HttpContext context)
        {
            var result = jsonSerialization.GetApiSerializerSettings();

            // The API settings must already hold an HrefConverter; if none is found, the error
            // write itself fails with an exception instead of producing a body.
            var hrefConverter = result.Converters.OfType<HrefConverter>().FirstOrDefault();
            if (hrefConverter == null)
            {
                throw new Exception("Couldn't find the HrefConverter in the list of JsonConverters");
            }

            // Remove then Add replaces the converter rather than stacking a second one, which
            // keeps a single href handler per serializer.
            result.Converters.Remove(hrefConverter);
            // The lambda reads PathBase from this request's context each time the converter runs,
            // so hrefs are resolved against the current request.
            result.Converters.Add(new HrefConverter(() => context.Request.PathBase));

            return result;
        }
    }
}
