/*
 * Lists one user's API keys, one page at a time. The caller must be that user (ids are matched
 * ignoring case), an Octopus administrator, or hold ApiKeyView. Keys are filtered by user id,
 * sorted newest first with Id as the tiebreaker, and wrapped in a collection with self, template
 * and pagination links.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Nancy;
using Octopus.Core.Constants;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// A <see cref="Responder"/> class responsible for listing the user's API Keys.
    /// </summary>
    public class ListApiKeysResponder : CustomQueryResponder<ListApiKeysResponder>
    {
        readonly IRelationalTransaction transaction;

        public ListApiKeysResponder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Response Execute()
        {
            // Only the skip value comes from the query string; the page size is always
            // Options.ItemsPerPage.
            var skip = QueryString<int>("skip");

            string userId = Parameters.userId;
            // Any one of the three conditions is enough; only a caller who fails all three gets a
            // 403.
            if (!userId.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator() && !OctopusPrincipal.IsAuthorizedFor(Permission.ApiKeyView))
                return ErrorResponse.Forbidden("You can only list your own API keys unless you are an administrator or may view API keys.");

            int total;
            // The user id is passed as a SQL parameter. Ordering by Id after Created keeps rows
            // with the same timestamp in a fixed order across pages. total receives the count of
            // all matching keys, not just this page.
            var results = transaction.Query<ApiKey>()
                .Where("[UserId] = @userId")
                .Parameter("userId", userId)
                .OrderByDescending("Created")
                .ThenBy("Id")
                .ToList(skip, Options.ItemsPerPage, out total);

            // The self link keeps userId with a null id, the Template link is left unresolved, and
            // the pagination links are built from skip, the page size and total.
            return Response.AsOctopusJson(
                Collection<ApiKeyResource>(results, Options.ItemsPerPage, total, LinkCollection.Self(ResolveLink(Options.LinkTemplate, new {id = (string) null, userId}))
                    .Add("Template", ResolveLink(Options.LinkTemplate, null))
                    .Pagination((s, t) => ResolveLink(Options.LinkTemplate, new {skip = s, take = t, userId}), skip, Options.ItemsPerPage, total))
            );
        }
    }
}
