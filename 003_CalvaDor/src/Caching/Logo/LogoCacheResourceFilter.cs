/*
 * Answers logo requests with ETag-based conditional caching. Using the route's id, it loads the
 * resource in a new transaction and builds an ETag from its icon, its default-logo status or the
 * last write time of its logo file. A matching If-None-Match yields 304. Otherwise the ETag and an
 * Expires header one year ahead are set before the action runs. A resource that does not load gets
 * a tag tied to the application version string.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Time;

namespace CalvaDor.Caching.Logo
{
    public class LogoCacheResourceFilter<T> : IAsyncResourceFilter where T : class, IHaveLogo
    {
        private readonly Lazy<IOctopusRelationalStore> store;
        private readonly IAttachmentStore attachmentStore;
        private readonly IClock clock;

        public LogoCacheResourceFilter(LogoCachingPermissions permissions, Lazy<IOctopusRelationalStore> store, IAttachmentStore attachmentStore, IClock clock)
        {
            Permissions = permissions;
            this.store = store;
            this.attachmentStore = attachmentStore;
            this.clock = clock;
        }

        public LogoCachingPermissions Permissions { get; }

        public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
        {
            // Requests without an id route value skip the ETag work and go straight to the action;
            // a non-string id value makes this cast throw.
            var resourceId = (string) context.RouteData.Values["id"];
            if (!string.IsNullOrWhiteSpace(resourceId))
            {
                // CancellationToken.None means the lookup is not cancelled if the client
                // disconnects.
                var etag = await GetEtag(resourceId, CancellationToken.None);

                if (context.HttpContext.Request.Headers.TryGetValue(HeaderNames.IfNoneMatch, out var requestHeader) && ETagHelper.Matches(requestHeader, etag))
                {
                    context.Result = new StatusCodeResult(304);
                    return;
                }

                context.HttpContext.Response.Headers[HeaderNames.ETag] = etag;
                // Format 'R' writes the RFC 1123 form used by HTTP date headers.
                context.HttpContext.Response.Headers[HeaderNames.Expires] = clock.GetUtcTime().AddYears(1).ToString("R", DateTimeFormatInfo.InvariantInfo);
            }

            await next();
        }

        private async Task<string> GetEtag(string resourceId, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity(nameof(LogoCacheResourceFilter<T>) + "." + nameof(GetEtag));
            using var transaction = await store.Value.BeginTransactionAsync(nameof(LogoCacheResourceFilter<T>) + "." + nameof(GetEtag), cancellationToken);
            IOctopusQueryExecutor octopusQueryExecutor;
            // Only AllPermissions loads the resource with all permissions; every other mode
            // queries as the current user.
            if (Permissions != LogoCachingPermissions.AllPermissions)
            {
                octopusQueryExecutor = transaction;
            }
            else
            {
                octopusQueryExecutor = transaction.AsUserWithAllPermissions();
            }

            var resource = await octopusQueryExecutor.LoadAsync<T, string>(resourceId, cancellationToken);
            return resource == null
                ? StaticContentEtag()
                : resource.BuildETag(attachmentStore, "defaultLogo");
        }

        static string StaticContentEtag()
        {
            // Quoted as an HTTP entity tag; it changes only when the application version string
            // changes.
            return $"\"{ OctopusApplication.VersionString }\"";
        }
    }

    public static class LogoCachingExtensionMethods
    {
        static string GetLastWriteTimestamp(IHaveLogo model, IAttachmentStore store)
        {
            return store.QueryFileDirectly(model.LogoAttachmentKey.Value, p =>
                System.IO.File.GetLastWriteTime(p)).ToString("O");
        }

        public static string BuildETag(this IHaveLogo model, IAttachmentStore store, string defaultValue)
        {
            // Icon logos are tagged by icon id, colour and semantic version, e.g. id 'star' and
            // colour '#fff' give 'star-#fff-' followed by the version.
            if (model is IHaveIconLogo iconModel && iconModel.HasIconLogo())
            {
                return $"{iconModel.Icon.Id}-{iconModel.Icon.Color}-{OctopusApplication.SemanticVersionInfo.SemanticVersion}";
            }

            if (model.ShouldUseDefault())
            {
                return defaultValue;
            }

            // Uploaded logos are tagged by the file's local last write time in round-trip format
            // plus the attachment key, so replacing the file changes the tag.
            return GetLastWriteTimestamp(model, store) + "-" + model.LogoAttachmentKey.Value;
        }
    }
}
