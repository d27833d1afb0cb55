/*
 * Creates an invitation that adds users to a set of teams. The requested team ids are resolved and
 * teams outside the command's space are dropped. If any id did not resolve, a DomainException is
 * thrown; otherwise a new invitation is given an id and the teams that were found, then stored and
 * mapped to a resource.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Users.Invitations.MessageContracts;
using Octopus.Core.Mapping.Mappings.InvitationMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Users.Invitations
{
    public class CreateInvitationCommandHandler : IHandleCommand<CreateInvitationCommand, InvitationResource>
    {
        readonly IDocumentStore<Invitation, InvitationId> invitationDocumentStore;
        readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;

        public CreateInvitationCommandHandler(
            IDocumentStore<Invitation, InvitationId> invitationDocumentStore,
            IReadOnlyDocumentStore<Team, string> teamDocumentStore)
        {
            this.invitationDocumentStore = invitationDocumentStore;
            this.teamDocumentStore = teamDocumentStore;
        }

        public async Task<InvitationResource> Handle(CreateInvitationCommand command, CancellationToken cancellationToken)
        {
            // Team documents are keyed by string, so the typed ids are unwrapped before the
            // lookup.
            var addToTeamNames = command.AddToTeamIds.Select(t => t.Value).ToArray();
            var addToTeams =
                await GetManyTeamsRaisingValidationExceptionIfSomeAreMissing(teamDocumentStore, command.SpaceId, addToTeamNames, nameof(CreateInvitationCommand.AddToTeamIds), cancellationToken);

            var id = await invitationDocumentStore.AllocateId(cancellationToken);
            var invitation = new Invitation(id, command.SpaceId);
            // The invitation takes the ids of the teams that passed the space filter, not the raw
            // ids from the command.
            invitation.ChangeAddToTeamIds(addToTeams.Select(t => t.Id.ToTeamId()));

            await invitationDocumentStore.Add(invitation, cancellationToken);
            return invitation.ToInvitationResource();
        }

        static async Task<IReadOnlyList<Team>> GetManyTeamsRaisingValidationExceptionIfSomeAreMissing(IReadOnlyDocumentStore<Team, string> teamDocumentStore,
            CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string[] requiredIds,
            string propertyName,
            CancellationToken cancellationToken)
        {
            // Reads across all space partitions, then keeps teams that have no SpaceId and teams
            // whose SpaceId equals the command's.
            var existingDirectoryGroups = await teamDocumentStore.TryGetMany(requiredIds, QueryOptions.ForAllSpacePartitions(), cancellationToken);
            existingDirectoryGroups = existingDirectoryGroups
                .Where(d => d.SpaceId is null || d.SpaceId == spaceId)
                .ToArray();
            // Example: Teams-1 and Teams-2 are requested and Teams-2 exists only in another space;
            // the filter drops it, so missingIds is [Teams-2] and the message names it and
            // AddToTeamIds. Except also drops repeated ids, and with no requested ids nothing can
            // be missing.
            var missingIds = requiredIds.Except(existingDirectoryGroups.Select(t => t.Id)).ToArray();

            if (missingIds.Any())
                throw new DomainException("One or more referenced resources do not exist: \"" + missingIds.ReadableJoin("and") + "\" provided for " + propertyName);

            return existingDirectoryGroups;
        }
    }
}
