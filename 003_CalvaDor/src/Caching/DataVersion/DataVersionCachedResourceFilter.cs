/*
 * Lets clients skip downloading a response again when nothing it depends on has changed. Before
 * the action runs it populates the spaces cache, computes the current data-version tag and reads
 * the user's authorization hash. If the request already carries both values in the matching
 * headers, it short-circuits with 304. Otherwise it writes the non-blank values to the response
 * headers and lets the action run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Caching.DataVersion
{
    public class DataVersionCachedResourceFilter : IAsyncResourceFilter
    {
        private readonly ISpacesCache spacesCache;
        /// <summary>
        /// The composite provider, and the queries behind it, are built on the first Value access
        /// during the request.
        /// </summary>
        private readonly Lazy<IDataVersionTagProvider> dataVersionTagProvider;
        private readonly bool isCachingIgnoredForQueryString;

        public DataVersionCachedResourceFilter(ISpacesCache spacesCache, Lazy<IDataVersionTagProvider> dataVersionTagProvider, bool isCachingIgnoredForQueryString)
        {
            this.spacesCache = spacesCache;
            this.dataVersionTagProvider = dataVersionTagProvider;
            this.isCachingIgnoredForQueryString = isCachingIgnoredForQueryString;
        }

        public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
        {
            using (ActivitySources.Default.StartActivity(nameof(DataVersionCachedResourceFilter)))
            {
                await spacesCache.Populate(context.HttpContext.RequestAborted);
                var dataVersion = dataVersionTagProvider.Value.GetDataVersionTag();
                // A principal of any other type makes this cast throw InvalidCastException.
                var authorizationHash = ((IOctopusPrincipalInternal)context.HttpContext.User).AuthorizationHash;

                // False means the client's copy is current, so the action is skipped and no
                // headers are written.
                if (IsRetransmitRequired(context.HttpContext.Request, dataVersion, authorizationHash) == false)
                {
                    context.Result = new StatusCodeResult(304);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(dataVersion))
                {
                    context.HttpContext.Response.Headers[ApiConstants.OctopusDataVersionHeaderName] = dataVersion;
                }

                if (!string.IsNullOrWhiteSpace(authorizationHash))
                {
                    context.HttpContext.Response.Headers[ApiConstants.OctopusAuthorizationHashHeaderName] = authorizationHash;
                }
            }
            // This call sits outside the activity's using block, so the span covers only the cache
            // check.
            await next();
        }

        private bool IsRetransmitRequired(Microsoft.AspNetCore.Http.HttpRequest request, string dataVersion, string authorizationHash)
        {
            // With query-string checking on, any query parameter, e.g. '?skip=10', forces a full
            // response; a blank tag also always does.
            var isQueryStringIgnored = isCachingIgnoredForQueryString && (request.Query.Count > 0);
            return isQueryStringIgnored || string.IsNullOrWhiteSpace(dataVersion) || AreCacheHeadersInvalidated(request.Headers, dataVersion, authorizationHash);
        }

        private static bool AreCacheHeadersInvalidated(Microsoft.AspNetCore.Http.IHeaderDictionary requestHeader, string dataVersion, string authorizationHash)
        {
            var dataVersionMatches = requestHeader[ApiConstants.OctopusDataVersionHeaderName].Any(dataVersion.Equals);
            // If the current authorization hash is null, it never matches the request's
            // header. A response cached for one user's permissions is not reused after those
            // permissions change.
            var authorizationHashMatches = requestHeader[ApiConstants.OctopusAuthorizationHashHeaderName].Any(h => authorizationHash != null && authorizationHash.Equals(h));
            // A missing or different header forces a full response; e.g. a client sending 'A|42'
            // when the tag is now 'A|43' gets the full content again.
            return dataVersionMatches == false || authorizationHashMatches == false;
        }
    }
}
