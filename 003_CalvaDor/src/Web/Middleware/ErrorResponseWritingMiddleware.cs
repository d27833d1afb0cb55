/*
 * Writes error responses after the rest of the pipeline has run, using an ErrorFeature left in the
 * request features or a generated not-found error for a bare 404. When the response status is one
 * of a fixed set and the Accept header prefers HTML, a 401 is redirected to the app page and other
 * errors fill the bundled error.html template with JSON-encoded data. Otherwise any error goes out
 * as a SCIM error or through the feature's own WriteToResponse, after the cache headers are
 * cleared. Nothing is written once the response has started.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Web.Infrastructure;
using Serilog;

namespace CalvaDor.Web.Middleware
{
    internal sealed class ErrorResponseWritingMiddleware
    {
        /// <summary>
        /// Fallback page for when error.html cannot be loaded; it has only the ##ERRORDATA##
        /// placeholder, so the ##BASE## replacement changes nothing in it.
        /// </summary>
        const string LastResortErrorTemplate = "<!DOCTYPE html><html lang=\"en\"><body><h2>Oops! Something went wrong...</h2><pre class=\"fatal-error-details\">##ERRORDATA##</pre></body></html>";
        readonly RequestDelegate next;
        readonly Lazy<IBundledStaticContentSingleFileLoader> bundledStaticContentLoader;
        readonly ILogger logger;

        public ErrorResponseWritingMiddleware(RequestDelegate next, Lazy<IBundledStaticContentSingleFileLoader> bundledStaticContentLoader, ILogger logger)
        {
            this.next = next;
            this.bundledStaticContentLoader = bundledStaticContentLoader;
            this.logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Downstream runs first, so that any error recorded by later components, and the final
            // status code, are visible here.
            await next(context);

            // Don't send response twice!
            if (context.Response.HasStarted) return;

            var error = context.Features.Get<ErrorFeature>();
            // A 404 that no component described with an ErrorFeature still gets a standard
            // not-found error and is then handled like any other error.
            if (error == null && context.Response.StatusCode == StatusCodes.Status404NotFound)
            {
                error = new ErrorFeature(new Error("The resource you requested was not found."), StatusCodes.Status404NotFound);
            }

            // Needs both an error and an HTML-preferring client with a listed response status;
            // every other error goes to the machine-readable branch below.
            if (error != null && ShouldRenderHtmlErrorPage(context, logger))
            {
                var errorResponse = error.Error;
                var statusCode = error.StatusCode;

                // When TryGetForwardedPrefixHeader yields a prefix, that prefix is used as the
                // base path instead of PathBase.
                string basePath = context.Request.TryGetForwardedPrefixHeader(out var prefix) ?
                    prefix :
                    context.Request.PathBase;

                // Normalizes to a leading and a trailing slash: "octo" or "/octo/" becomes
                // "/octo/", and a blank value becomes "/".
                if (string.IsNullOrWhiteSpace(basePath))
                    basePath = "/";
                else
                    basePath = "/" + basePath.Trim('/') + "/";

                // An HTML client that gets a 401 is redirected instead of shown a page, for
                // example to "/octo/app".
                if (statusCode == StatusCodes.Status401Unauthorized)
                {
                    context.Response.Redirect(basePath + "app");
                    return;
                }

                var title = statusCode switch
                {
                    StatusCodes.Status400BadRequest => "Bad request",
                    StatusCodes.Status403Forbidden => "Permission",
                    StatusCodes.Status404NotFound => "Not found",
                    StatusCodes.Status500InternalServerError => "Sorry, something went wrong",
                    StatusCodes.Status503ServiceUnavailable => "Please wait...",
                    _ => null
                };
                // If a status has no title, the response body is left untouched.
                if (title != null)
                    await WriteHtmlPageResponse(context.Response, statusCode, basePath, title, errorResponse);
            }
            else
            {
                if (error != null)
                {
                    if (context.Response.HasStarted)
                    {
                        logger.Error(
                            "Could not send the exception response since the HTTP headers have already been sent to the client.");
                        return;
                    }
                    // Keeps clients and proxies from caching the error; removing the ETag stops an
                    // earlier validator from matching it.
                    ClearCacheHeaders(context.Response);

                    // SCIM requests get their error in SCIM form, written asynchronously with the
                    // request's abort token.
                    if (Infrastructure.Scim.ScimExceptionFilter.ShouldReturnScimErrorResponse(context))
                        await Infrastructure.Scim.ScimExceptionFilter.WriteScimErrorResponse(error, context.Response, context.RequestAborted);
                    else
                        error.WriteToResponse(context.Response);
                }
            }
        }

        /// <summary>
        /// Replaces ##ERRORDATA## with a JSON object holding httpCode, title, message and details,
        /// and ##BASE## with the base path, then writes the page as UTF-8 HTML.
        /// </summary>
        async Task WriteHtmlPageResponse(HttpResponse response, int statusCode, PathString baseUrl, string title, Error error)
        {
            var errorPage = bundledStaticContentLoader.Value.LoadContentAsString("error.html");
            if (errorPage == null)
            {
                errorPage = LastResortErrorTemplate;
            }

            response.ContentType = "text/html; charset=utf-8";

            // Created escaped js string
            var jsEscaper = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml };

            // Filter error details, so that an empty value isn't sent to the client
            // in the HTML page source.
            var details = new Dictionary<string, object>();
            // Only a non-blank message, non-blank exception text and a non-empty error array go
            // into details; "message" below is always set, even when it is null.
            if (!string.IsNullOrWhiteSpace(error.ErrorMessage)) details["ErrorMessage"] = error.ErrorMessage;
            if (!string.IsNullOrWhiteSpace(error.FullException)) details["FullException"] = error.FullException;
            if (error.Errors is {Length: > 0 }) details["Errors"] = error.Errors;

            var informationForErrorPage = new Dictionary<string, object>
            {
                {"httpCode", statusCode},
                {"title", title},
                {"message", error.ErrorMessage},
                {"details", details}
            };

            var modifiedErrorPage = errorPage
                .Replace("##ERRORDATA##", Newtonsoft.Json.JsonConvert.SerializeObject(informationForErrorPage, jsEscaper))
                .Replace("##BASE##", baseUrl);

            await using var responseWriter = new HttpResponseStreamWriter(response.Body, Encoding.UTF8);
            await responseWriter.WriteAsync(modifiedErrorPage);
        }

        /// <summary>
        /// Decides by the first Accept entry that is JSON or HTML, taking the highest quality
        /// first. Entries without a quality count as 1.0, and equal qualities keep their header
        /// order because OrderByDescending is stable. For example, "text/html;q=0.9,
        /// application/json" picks JSON and returns false. Wildcards and other types are skipped.
        /// </summary>
        static bool ShouldRenderHtmlErrorPage(HttpContext context, ILogger logger)
        {
            // Only render HTML error pages for specific, expected errors.
            var shouldRenderForStatusCode = context.Response.StatusCode is
                StatusCodes.Status400BadRequest or
                StatusCodes.Status401Unauthorized or
                StatusCodes.Status403Forbidden or
                StatusCodes.Status404NotFound or
                StatusCodes.Status500InternalServerError or
                StatusCodes.Status503ServiceUnavailable;

            if (!shouldRenderForStatusCode)
                return false;

            // Use the accept header to decide what we can render
            try
            {
                var allAcceptable = context.Request.GetTypedHeaders()
                    .Accept
                    .OrderByDescending(a => a.Quality ?? 1.0);

                foreach (var entry in allAcceptable)
                {
                    switch (entry.MediaType.ToString())
                    {
                        case "application/json":
                        case "text/json":
                            return false;
                        case "text/html":
                            return true;
                    }
                }
            }
            catch
            {
                // Sometimes we get an invalid media type / known limitation of the typed headers
                logger.Verbose("Could not parse accept header: {HeaderValue}", context.Request.Headers.Accept);
            }

            // Reached for a missing or empty Accept header, a header with only other types, or a
            // parse failure.
            return false;
        }

        static void ClearCacheHeaders(HttpResponse response)
        {
            response.Headers[HeaderNames.CacheControl] = "no-cache";
            response.Headers[HeaderNames.Pragma] = "no-cache";
            response.Headers[HeaderNames.Expires] = "-1";
            response.Headers.Remove(HeaderNames.ETag);
        }
    }
}
