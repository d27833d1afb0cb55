/*
 * Finds the teams a user belongs to, either as a listed member or through one of the user's
 * external security groups. It loads the user and all team read models, then combines both kinds
 * of match. Duplicates are removed by team id, and each team is wrapped with the user as a
 * TeamMembership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Teams
{
    public class GetTeamMembershipByUserIdRequestHandler : IHandleRequest<GetTeamMembershipByUserIdRequest, GetTeamMembershipByUserIdResponse>
    {
        readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;

        public GetTeamMembershipByUserIdRequestHandler(
            IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore
        )
        {
            this.teamDocumentStore = teamDocumentStore;
            this.userDocumentStore = userDocumentStore;
        }

        public async Task<GetTeamMembershipByUserIdResponse> Handle(GetTeamMembershipByUserIdRequest byUserIdRequest, CancellationToken cancellationToken)
        {
            var user = await userDocumentStore.GetAsync(byUserIdRequest.UserId, cancellationToken);


            var teams = await teamDocumentStore.Query().ToListAsync(cancellationToken);

            // The user's groups go into a HashSet so that Overlaps can test each team's group ids
            // against them. A team with no external groups never matches here.
            var externalGroups = new HashSet<string>(user.GetSecurityGroups());

            var teamsByExternalGroup =
                teams.Where(t => externalGroups
                    .Overlaps(
                        t
                            .TeamExternalSecurityGroups
                            .Select(z => z.GroupId))
                );

            // A team can match both ways; DistinctBy on Id keeps one entry per team, the first
            // seen. Example: team A lists the user as a member and team B shares a group, giving
            // two memberships with A first.
            var teamMembership = teams.Where(t => t.TeamMembers.Any(tm => tm.UserId == user.Id))
                .Union(teamsByExternalGroup)
                .DistinctBy(t => t.Id)
                .Select(t => new TeamMembership(user, t));
                
            return new GetTeamMembershipByUserIdResponse(teamMembership.ToList());
        }
    }
}
