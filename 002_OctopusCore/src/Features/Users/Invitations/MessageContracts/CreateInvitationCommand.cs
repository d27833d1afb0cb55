/*
 * Carries the ids of the teams an invitation should add its users to, plus an optional space id
 * that the handler uses to filter those teams.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Users.Invitations.MessageContracts
{
    [MessageContract]
    public class CreateInvitationCommand : ICommand<CreateInvitationCommand, InvitationResource>, IMixedScoped
    {
        protected CreateInvitationCommand()
        {
        }

        /// <summary>
        /// Sets only AddToTeamIds; SpaceId has to be assigned through its setter.
        /// </summary>
        public CreateInvitationCommand(ReferenceCollection<TeamId> addToTeamIds)
        {
            AddToTeamIds = addToTeamIds;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ReferenceCollection<TeamId> AddToTeamIds { get; set; }
    }
}
