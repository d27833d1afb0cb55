/*
 * Serves the bundled front-end assets from an in-memory loader instead of from disk, by wrapping
 * the framework's StaticFileMiddleware with a loader-backed file provider and a header callback.
 * When the loader is disabled, every request goes straight to the next delegate. Requests for /app
 * or /octopus.html are built per request: the feature toggle states are evaluated and written into
 * the HTML as meta tags, and an ETag made from the enabled toggles lets browsers revalidate. If
 * that fails, the static file is served instead. Other paths are checked against If-None-Match and
 * then handed to the static file middleware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Features.Frontend;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.FeatureToggles;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Web.Middleware;

public class BundledStaticContentMiddleware
{
    readonly RequestDelegate next;
    /// <summary>
    /// Null when the loader is disabled; InvokeAsync uses that null to skip all of its handling.
    /// </summary>
    readonly StaticFileMiddleware? middleware;
    readonly IBundledStaticContentLoader bundledStaticContentLoader;
    readonly NewLoadingAnimationFeatureToggle newLoadingAnimationFeatureToggle;
    readonly ILogger logger;

    public BundledStaticContentMiddleware(
        RequestDelegate next,
        IClock clock,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        IWebHostEnvironment hostingEnv,
        IBundledStaticContentLoader bundledStaticContentLoader,
        BundledStaticContentMetricProducer metricProducer,
        NewLoadingAnimationFeatureToggle newLoadingAnimationFeatureToggle,
        ILogger logger)
    {
        this.next = next;
        this.bundledStaticContentLoader = bundledStaticContentLoader;
        this.newLoadingAnimationFeatureToggle = newLoadingAnimationFeatureToggle;
        this.logger = logger;

        // The static file pipeline is only built when bundled content is enabled.
        if (!bundledStaticContentLoader.IsEnabled)
        {
            middleware = null;
            return;
        }

        // This callback runs for each file the provider resolves. Files that are not bundled
        // descriptors are neither counted nor given headers.
        var middlewareOptions = StaticFileOptionsFactory.Create(context =>
        {
            if (context.File is not BundledStaticResourceDescriptor staticResourceDescriptor) return;

            metricProducer.IncrementStaticContentRequestCount();

            var headers = context.Context.Response.GetTypedHeaders();

            // Hashed asset names change whenever their content changes, so they get an Expires one
            // year after the clock's current UTC time and no ETag.
            if (staticResourceDescriptor.IsHashedAsset)
            {
                headers.Expires = clock.GetUtcTime().AddYears(1);
                return;
            }

            // Non-hashed assets must be revalidated each time (no-cache) against the shared static
            // ETag that HandleStaticContentRequest compares.
            headers.ETag = EntityTagHeaderValue.Parse(ETagHelper.GetStaticContentETag());
            headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        });

        // Swaps the disk lookup for the loader-backed provider, so only resources the loader knows
        // about can be served.
        middlewareOptions.FileProvider = new BundledStaticContentFileProviderV2(bundledStaticContentLoader);

        middleware = new StaticFileMiddleware(
            next,
            hostingEnv,
            new OptionsWrapper<StaticFileOptions>(middlewareOptions), loggerFactory);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (middleware == null)
        {
            await next(context);
            return;
        }

        // Both paths are served as the same app document.
        if (context.Request.Path == "/app" || context.Request.Path == "/octopus.html")
        {
            try
            {
                OctopusFeatureToggle[] featureToggles = [newLoadingAnimationFeatureToggle];

                if (featureToggles.Length == 0)
                {
                    await HandleStaticAppDocumentRequest(context, middleware);
                }
                else
                {
                    await HandleDynamicAppDocumentRequest(context, featureToggles);
                }
            }
            catch (Exception exception)
            {
                // Any failure while building the dynamic document falls back to the plain static
                // octopus.html.
                logger.Error(exception, "Could not generate the octopus.html response, falling back to serving the static file.");
                await HandleStaticAppDocumentRequest(context, middleware);
            }
        }
        else
        {
            await HandleStaticContentRequest(context, middleware);
        }
    }

    async Task HandleDynamicAppDocumentRequest(HttpContext context, OctopusFeatureToggle[] featureToggles)
    {
        // Toggles are evaluated concurrently, and each one honours request abort. Task.WhenAll
        // keeps input order, so the ETag and the meta tags follow the array order.
        var toggleStates = await Task.WhenAll(featureToggles.Select(async featureToggle =>
        {
            var slug = featureToggle.Slug;
            var enabled = await featureToggle.IsEnabled(context.RequestAborted);
            return (slug, enabled);
        }));

        var toggleValues = toggleStates
            .Where(featureToggle => featureToggle.enabled)
            .Select(featureToggle => featureToggle.slug)
            .ToList();

        // For example, with enabled slugs "x" and "y" this gives "x y", which is what the ETag is
        // built from.
        var contentToggle = string.Join(" ", toggleValues);

        // The check runs before any header or body is written, so a matching revalidation ends
        // with a bare 304.
        if (ETagHelper.Matches(context.Request.GetTypedHeaders().IfNoneMatch.Select(value => value.ToString()), contentToggle))
        {
            context.Response.StatusCode = StatusCodes.Status304NotModified;
            await context.Response.CompleteAsync();
            return;
        }

        var response = context.Response;
        var responseHeaders = response.GetTypedHeaders();
        responseHeaders.ETag = EntityTagHeaderValue.Parse(ETagHelper.GetDynamicContentETag(contentToggle));
        responseHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        response.ContentType = "text/html; charset=utf-8";

        var octopusHtml = bundledStaticContentLoader.LoadContentAsString("octopus.html");
        // One tag is written per toggle, including disabled ones. For example, an enabled slug x
        // gives <meta name="x-feature-toggle" content="true" />.
        var metaTags = toggleStates.Select(ft => $"<meta name=\"{ft.Item1}-feature-toggle\" content=\"{(ft.Item2 ? "true" : "false")}\" />");
        // The placeholder comment in the HTML is replaced by the tags. If the loader returns null,
        // withToggles is null too.
        var withToggles = octopusHtml?.Replace("<!-- FEATURE_TOGGLES -->", string.Join("\n", metaTags));

        // Disposing the writer flushes the buffered text to the response body.
        await using (var writer = new HttpResponseStreamWriter(response.Body, Encoding.UTF8))
        {
            await writer.WriteAsync(withToggles);
        }
    }

    async Task HandleStaticAppDocumentRequest(HttpContext context, StaticFileMiddleware staticFileMiddleware)
    {
        // Rewriting the path makes /app resolve to octopus.html in the file provider.
        context.Request.Path = "/octopus.html";
        await HandleStaticContentRequest(context, staticFileMiddleware);
    }

    async Task HandleStaticContentRequest(HttpContext context, StaticFileMiddleware staticFileMiddleware)
    {
        var requestHeaders = context.Request.GetTypedHeaders();
        // If no If-None-Match value matches the static ETag, the file is served. Otherwise the
        // request ends with 304.
        if (!ETagHelper.MatchesStaticContent(requestHeaders.IfNoneMatch.Select(value => value.ToString())))
        {
            // Clearing Range forces a full response even when the client asked for part of the
            // file.
            requestHeaders.Range = null;
            await staticFileMiddleware.Invoke(context);

            // Accept-Ranges is removed only while headers can still change, so clients are not
            // told that ranges are supported.
            if (!context.Response.HasStarted)
                if (context.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.AcceptRanges].Count > 0)
                    context.Response.Headers.Remove(Microsoft.Net.Http.Headers.HeaderNames.AcceptRanges);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status304NotModified;
        await context.Response.CompleteAsync();
    }

    class BundledStaticContentFileProviderV2 : IFileProvider
    {
        private readonly IBundledStaticContentLoader bundledStaticContentLoader;
        private Dictionary<string, BundledStaticResourceDescriptor>? resourceDescriptors;
        private bool loaded;

        public BundledStaticContentFileProviderV2(IBundledStaticContentLoader bundledStaticContentLoader)
        {
            this.bundledStaticContentLoader = bundledStaticContentLoader;
        }

        public IFileInfo GetFileInfo(string subPath)
        {
            // Loading happens once, on the first lookup, and later requests reuse the result. If
            // Load returns null, every lookup is not found.
            lock (this)
            {
                if (!loaded)
                {
                    resourceDescriptors = bundledStaticContentLoader.Load();
                    loaded = true;
                }
            }

            // Keys are matched without leading or trailing slashes, so "/js/app.js" looks up
            // "js/app.js".
            var file = resourceDescriptors?.GetValueOrDefault(subPath.Trim('/'));

            if (file != null)
                return file;

            return new NotFoundFileInfo(subPath);
        }

        /// <summary>
        /// Directory listings are not supported, and Watch never signals a change, so the loaded
        /// set stays fixed.
        /// </summary>
        public IDirectoryContents GetDirectoryContents(string subPath)
        {
            return NotFoundDirectoryContents.Singleton;
        }

        public IChangeToken Watch(string filter)
        {
            return NullChangeToken.Singleton;
        }
    }
}
