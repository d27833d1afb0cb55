/*
 * Lists scoped user roles as a paged JSON collection, optionally for one team. When the id
 * parameter names a team, that team is loaded first and its SpaceId decides which space partitions
 * the role query can see; without a team, all partitions are queried. Both paths order by SpaceId,
 * page with skip and take, and build links that carry the team id. All reads run inside one
 * transaction that the using block disposes after the response is created.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;

namespace CalvaDor.Web.Api.Actions
{ 
    public class ListScopedUserRoleResponder : CustomQueryResponder<ListScopedUserRoleResponder>
    {
        private readonly IOctopusRelationalStore store;
        private readonly RouteProvider routeProvider;

        /// <summary>
        /// The team id comes from this registered id parameter; an empty or whitespace value
        /// selects the unfiltered branch below.
        /// </summary>
        static readonly ParameterProperty<string> teamIdParameter = RegisterParameter<string>("id", "ID of the team", false);
        static readonly OctopusJsonRegistration<Data.Resources.ResourceCollection<ScopedUserRoleResource>> resultRegistration =
            RegisterReturnedResponse<Data.Resources.ResourceCollection<ScopedUserRoleResource>>(HttpStatusCode.OK);

        public ListScopedUserRoleResponder(
            IOctopusRelationalStore store,
            RouteProvider routeProvider)
        {
            this.store = store;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var skip = QueryString<int>("skip", 0);
            var take = QueryString<int>("take", Options.ItemsPerPage);
            var teamId = teamIdParameter.GetValue(this);

            // The transaction is opened here and closed by the using block, so every query and the
            // response creation share it.
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "ListScopedUserRoleResponder"))
            {
                int total;
                List<ScopedUserRole> results;

                if (!string.IsNullOrWhiteSpace(teamId))
                {
                    var team = transaction.LoadRequired<Team>(teamId);
                    // A team tied to a space sees only roles in that space plus the system
                    // partition; a team with a null SpaceId is searched across all partitions, so
                    // its roles in any space are returned.
                    var spaceContext = team.SpaceId != null
                        ? transaction.ForSpaceContext(SpacePartitionsDefinition.SpecificSpaceAndSystem(team.SpaceId))
                        : transaction.ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

                    // total counts every matching role, not just this page; e.g. skip 30, take 30
                    // and total 45 return the second and last page of 15 roles.
                    results = spaceContext.Query<ScopedUserRole>()
                        .Where("[TeamId] = @teamId")
                        .Parameter("teamId", teamId)
                        .OrderBy("SpaceId")
                        .ToList(skip, take, out total);
                }
                else
                {
                    // With no team id, every scoped user role in every partition is paged through.
                    results = transaction.ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).Query<ScopedUserRole>()
                        .OrderBy("SpaceId")
                        .ToList(skip, take, out total);
                }

                // The response is created inside the using block, while the transaction is still
                // open.
                return resultRegistration.ReturnOctopusJson(
                    this,
                    Collection<ScopedUserRoleResource>(results, take, total, LinkCollection
                        .Self(ResolveLink(Options.GetLinkTemplate(routeProvider), new {skip = (string) null, teamId = (string)teamId}))
                        .Add("Template", ResolveLink(Options.GetLinkTemplate(routeProvider), new {teamId = (string)teamId}))
                        .Pagination((s, t) => ResolveLink(Options.GetLinkTemplate(routeProvider), teamId, s, t), skip, take, total)));
            }
        }
    }
}
