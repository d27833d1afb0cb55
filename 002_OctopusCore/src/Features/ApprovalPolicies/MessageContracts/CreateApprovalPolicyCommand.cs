/*
 * Describes the input for creating an approval policy in a space, with data-annotation rules on
 * its members; its declared result is an ApprovalPolicyResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class CreateApprovalPolicyCommand : ICommand<CreateApprovalPolicyCommand, ApprovalPolicyResource>
    {
        /// <summary>
        /// Approver lists start as empty collections, so a caller that omits them sends none rather
        /// than null.
        /// </summary>
        [Optional]
        public ReferenceCollection<UserId> ApprovingUserIds { get; set; } = new();
        [Optional]
        public ReferenceCollection<TeamId> ApprovingTeamIds { get; set; } = new();

        protected CreateApprovalPolicyCommand() // needed for round tripping in spec
        {
        }

        public CreateApprovalPolicyCommand(
            SpaceId spaceId,
            string name
        )
        {
            SpaceId = spaceId;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// A name must be present and between 1 and 200 characters long.
        /// </summary>
        [Required(ErrorMessage = "Please provide a display name.")]
        [MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// Tags may be given either by canonical id or by name, and may be left null.
        /// </summary>
        [Optional]
        public IReadOnlyList<TagCanonicalIdOrName>? ProjectTags { get; set; }

        [Optional]
        public IReadOnlyList<TagCanonicalIdOrName>? EnvironmentTags { get; set; }

        /// <summary>
        /// Range checks only a supplied value, so leaving the threshold null passes validation.
        /// </summary>
        [Optional]
        [Range(1, 100)]
        public int? MinimumApproversRequired { get; set; }
    }
}
