/*
 * Lists one user's API keys a page at a time. The caller may list only their own keys unless they
 * are an administrator or hold ApiKeyView; otherwise the request is forbidden. Keys are queried by
 * UserId, newest Created first with Id as tiebreak, and returned as a collection with self,
 * template and pagination links.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Paging;

namespace CalvaDor.Web.Api.Endpoints.ApiKeys
{
    public class IndexApiKeysResponder : CustomQueryResponder<IndexApiKeysResponder>
    {
        private static readonly ParameterProperty<string> userIdParameter = RegisterParameter<string>("userId", "ID of the user");

        static readonly ForbiddenRegistration forbiddenRegistration = RegisterForbidden("You can only list your own API keys unless you are an administrator or may view API keys.");
        static readonly OctopusJsonRegistration<Data.Resources.ResourceCollection<ApiKeyResource>> resultRegistration = RegisterReturnedResponse<Data.Resources.ResourceCollection<ApiKeyResource>>(Nancy.HttpStatusCode.OK);
        private readonly IRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;

        public IndexApiKeysResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // Skip defaults to 0 and take to the configured items per page when absent from the
            // query string.
            int skip = this.QueryString("skip", 0);
            int take = this.QueryString("take", Options.ItemsPerPage);
            var userId = userIdParameter.GetValue(this);
            // The requested user id is compared with the caller's id ignoring case, so "Users-1"
            // and "users-1" count as the caller's own keys.
            if (!userId.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator() && !OctopusPrincipal.IsAuthorizedFor(Permission.ApiKeyView))
                return forbiddenRegistration.Response();
            // The user id is passed as a query parameter, and itemCount receives the total match
            // count before skip and take are applied.
            var items = transaction.Query<ApiKey>()
                .Where("[UserId] = @userId")
                .Parameter("userId", userId)
                .OrderByDescending("Created")
                .ThenBy("Id")
                .ToList(skip, take, out var itemCount);

            return resultRegistration.ReturnOctopusJson(this, Collection<ApiKeyResource>(
                items,
                take,
                itemCount,
                Data.Model.LinkCollection.Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {id = (string) null, userId}))
                    .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider)))
                    .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider).Replace("{userId}", userId), null, s, t), skip, take, itemCount)));
        }
    }
}
