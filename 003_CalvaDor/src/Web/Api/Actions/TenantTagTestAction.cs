/*
 * Answers a request to test tenant tags by reading comma-separated tenant IDs and tags from the
 * query string. It passes both lists, with the injected principal, to TenantTagMatcher and returns
 * the match result as JSON.
 */
using System;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantTagTestAction : CustomActionResponder<TenantTagTestAction>
    {
        readonly TenantTagMatcher tenantTagMatcher;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public TenantTagTestAction(
            TenantTagMatcher tenantTagMatcher,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.tenantTagMatcher = tenantTagMatcher;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// The action itself demands no permission.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override Nancy.Response Execute()
        {
            // A missing or valueless parameter yields an empty array. Items are split on commas
            // without trimming, so "a, b" gives "a" and " b".
            var tenantIds = Request.Query["tenantIds"]?.HasValue == true ? ((string)Request.Query["tenantIds"].Value).Split(',') : new string[0];
            var tags = Request.Query["tags"]?.HasValue == true ? ((string)Request.Query["tags"].Value).Split(',') : new string[0];

            return Response.AsOctopusJson(tenantTagMatcher.MatchTenantsWithTags(tenantIds, tags, singlePartitionPrincipal));
        }
    }
}
