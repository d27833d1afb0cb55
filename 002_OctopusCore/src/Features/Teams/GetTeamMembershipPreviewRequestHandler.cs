/*
 * Previews which users would be in a team described by the request rather than loaded from the
 * store. It tests each user against the request's member ids and external security groups.
 */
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
    public class GetTeamMembershipPreviewRequestHandler : IHandleRequest<GetTeamMembershipPreviewRequest, GetTeamMembershipPreviewResponse>
    {
        private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;

        public GetTeamMembershipPreviewRequestHandler(IReadOnlyDocumentStore<User, UserId> userDocumentStore)
        {
            this.userDocumentStore = userDocumentStore;
        }

        public async Task<GetTeamMembershipPreviewResponse> Handle(GetTeamMembershipPreviewRequest request, CancellationToken cancellationToken)
        {
            // All users are read without tracking and with split queries, then filtered in memory
            // by IsTeamMember. Each matching user becomes a TeamMembershipPreview carrying the
            // request's id, name, groups, members and space, and the list is returned read-only.
            var users = (await userDocumentStore.Query().AsNoTracking().AsSplitQuery().ToListAsync(cancellationToken)).Where(user => user.IsTeamMember(
                request.MemberUserIds,
                request.ExternalSecurityGroups)).Select(user =>
                new TeamMembershipPreview(user, request.Id, request.Name, request.ExternalSecurityGroups, request.MemberUserIds, request.SpaceId)).ToList().AsReadOnly();

            return new GetTeamMembershipPreviewResponse(users);
        }
    }
}
