/*
 * Command contract carrying the new state of an existing team: required id and name, optional
 * space, description and slug, plus member user ids and external security groups.
 * ModifyTeamCommandHandler applies all of these to the stored team.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class ModifyTeamCommand : ICommand<ModifyTeamCommand, ModifyTeamResponse>
    {
        /// <summary>
        /// This defaults to an empty collection, so an omitted member list reaches the handler as
        /// empty rather than null.
        /// </summary>
        [Optional]
        public ReferenceCollection<UserId> MemberUserIds { get; set; } = new ReferenceCollection<UserId>();
        /// <summary>
        /// This also defaults to empty. For the Everyone team, an empty list passes the handler's
        /// check only when that team has no stored groups.
        /// </summary>
        [Optional]
        public NamedReferenceItemCollection ExternalSecurityGroups { get; set; } = new NamedReferenceItemCollection();

        protected ModifyTeamCommand()
        {
        }

        public ModifyTeamCommand(CalvaDor.MessageContracts.Features.Teams.TeamId id, string name)
        {
            Id = id;
            Name = name;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }
        [Required]
        public TeamId Id { get; set; }
        [Required]
        public string Name { get; set; }
        [Optional]
        public string? Description { get; set; }
        /// <summary>
        /// When the slug is null or empty, the handler keeps the existing slug or asks the provider
        /// for a new one.
        /// </summary>
        [Optional]
        public string? Slug { get; set; }
    }
}
