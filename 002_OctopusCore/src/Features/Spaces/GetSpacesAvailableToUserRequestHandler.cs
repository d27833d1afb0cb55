/*
 * Lists the spaces a given user can reach through scoped user roles, narrowed by the request's
 * space ids and partial name. It loads the user and finds every team that lists the user as a
 * member. It then keeps each scoped role assigned to the user directly or to one of those teams.
 * The space ids on those roles form the allowed set, and only spaces in that set survive the final
 * query, sorted by name.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Spaces;


namespace Octopus.Core.Features.Spaces
{
    public class GetSpacesAvailableToUserRequestHandler : IHandleRequest<GetSpacesAvailableToUserRequest, GetSpacesAvailableToUserResponse>
    {
        readonly IOctopusPrincipalInternal requestingUserPrincipal;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly ICreateSpaceResourceFromSpace spaceResourceCreator;


        public GetSpacesAvailableToUserRequestHandler(IOctopusPrincipalInternal requestingUserPrincipal,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            IReadOnlyDocumentStore<Team, string> teamDocumentStore,
            IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore,
            IReadOnlyDocumentStore<Space, string> spaceDocumentStore,
            ICreateSpaceResourceFromSpace spaceResourceCreator)
        {
            this.requestingUserPrincipal = requestingUserPrincipal;
            this.userDocumentStore = userDocumentStore;
            this.teamDocumentStore = teamDocumentStore;
            this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.spaceResourceCreator = spaceResourceCreator;
        }

        public async Task<GetSpacesAvailableToUserResponse> Handle(GetSpacesAvailableToUserRequest request, CancellationToken cancellationToken)
        {
            var user = await userDocumentStore.GetAsync(request.UserId.Value, cancellationToken);

            // All teams are loaded and filtered in memory. This must run before the role filter,
            // which checks each role's team id against this array.
            var teamIdsUserBelongsTo = (await teamDocumentStore.Query().ToListAsync(cancellationToken))
                    .Where(t => t.MemberUserIds.Contains(request.UserId))
                    .Select(t => t.Id).ToArray();

            //We assume the validator has already checked that the user may query the permissions for this user
            var anySpaceScopedUserRoles = (await scopedUserRoleDocumentStore.Query().ToListAsync(cancellationToken))
                .Where(sur =>
                    user.IsService || sur.UserId == request.UserId ||
                    (sur.TeamId != null && teamIdsUserBelongsTo.Contains(sur.TeamId))).ToList();

            // When the user's IsService flag is set, every role was kept above. Roles with a null
            // or blank space id are dropped, and the hash set removes duplicates: a direct role on
            // S1 plus team roles on S1 and S2 yield {S1, S2}.
            IEnumerable<SpaceId> spaceIdsUserHasAccessTo =
                anySpaceScopedUserRoles
                    .Select(sur => sur.SpaceId)
                    .Where(spaceId => !string.IsNullOrWhiteSpace(spaceId?.Value))
                    .ToHashSet();



            // The id and name filters run on the store query. Access is then checked in memory by
            // converting each space's string Id to a SpaceId so it can match the set.
            var spacesMatchingPartialNameAndIds = (await spaceDocumentStore.Query()
                .FilterByIds(request.SpaceIds)
                .FilterByPartialName(request.PartialName)
                .ToListAsync(cancellationToken))
                .Where(space => spaceIdsUserHasAccessTo.Contains(space.Id.ToSpaceId()))
                .OrderBy(space => space.Name).ToList();


            return new GetSpacesAvailableToUserResponse(await spaceResourceCreator.CreateMany(spacesMatchingPartialNameAndIds, cancellationToken));
        }
    }
}
