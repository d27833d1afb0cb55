/*
 * Implements conditional responses keyed on a data version tag and the caller's authorization
 * hash. Before stores the tag for the current space's events and the principal's hash in fields.
 * It vetoes with 304 Not Modified when the request headers carry matching values for both. After
 * copies these fields into the response headers, so the two calls share state through this
 * instance. With ignoreCachingForQueryString set, a request with any query values skips Before.
 */
using System.Linq;
using Nancy;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class DataVersionCacheRule : IBeforeRule, IAfterRule
    {
        private readonly IDataVersionTagProvider dataVersionTagProvider;
        private readonly bool ignoreCachingForQueryString;

        /// <summary>
        /// Set in Before and read in After. When Before returns early on the query string check,
        /// these fields are not assigned.
        /// </summary>
        string dataVersion;
        string authorizationHash;

        public DataVersionCacheRule(IDataVersionTagProvider dataVersionTagProvider)
            : this(dataVersionTagProvider, false)
        {
        }

        public DataVersionCacheRule(IDataVersionTagProvider dataVersionTagProvider, bool ignoreCachingForQueryString)
        {
            this.dataVersionTagProvider = dataVersionTagProvider;
            this.ignoreCachingForQueryString = ignoreCachingForQueryString;
        }

        public string Description => "Supports client-side caching based on data version";
        public IOctopusRelationalTransaction Transaction { get; set; }
        public ISpacePartition SpacePartition { get; set; }

        public void Before(ISpecialRuleContext context)
        {
            if (IsIgnoredDueToQuerystring(context))
                return;

            dataVersion = dataVersionTagProvider.GetDataVersionTag(Transaction, SpacePartition.GetSpaceId<Event>());
            authorizationHash = OctopusPrincipal.Current.AuthorizationHash;

            // A null or empty tag means no 304 can be returned. The hash has still been recorded
            // for After.
            if (string.IsNullOrEmpty(dataVersion))
                return;

            // If the HTTP headers in the request match the cache data for the
            // data version, then
            // all is cool, and we can return 304 and avoid sedning the resopnse
            if (AreCacheHeadersInvalidated(context))
                return;

            context.VetoResponse = new Response {StatusCode = HttpStatusCode.NotModified};
        }

        /// <summary>
        /// Returns true unless some data version header value equals the tag and some authorization
        /// hash header value equals the hash. A null hash never matches. Example: the version
        /// header matches but no hash header is sent, so it returns true and no 304 is sent.
        /// </summary>
        bool AreCacheHeadersInvalidated(ISpecialRuleContext context)
        {
            if (!context.Request.Headers[ApiConstants.OctopusDataVersionHeaderName]
                    .Any(dataVersion.Equals)
                || !context.Request.Headers[ApiConstants.OctopusAuthorizationHashHeaderName]
                    .Any(h => authorizationHash != null && authorizationHash.Equals(h)))
                return true;

            return false;
        }

        bool IsIgnoredDueToQuerystring(ISpecialRuleContext context)
        {
            // True only when the option is set and the query, cast to DynamicDictionary, has at
            // least one entry. A failed cast gives null, which compares as false.
            return ignoreCachingForQueryString && (context.Request.Query as DynamicDictionary)?.Count > 0;
        }

        /// <summary>
        /// Headers are written on every response passing through, including the 304 set in Before,
        /// but only for values that are non-empty.
        /// </summary>
        public void After(Response result, ISpecialRuleContext context)
        {
            // NOTs that this will be set if the cached response was 304
            // Drop them on the response so that we pass back to the
            // client
            if (!string.IsNullOrEmpty(dataVersion))
                result.Headers[ApiConstants.OctopusDataVersionHeaderName] = dataVersion;

            if (!string.IsNullOrEmpty(authorizationHash))
                result.Headers[ApiConstants.OctopusAuthorizationHashHeaderName] = authorizationHash;
        }
    }
}
