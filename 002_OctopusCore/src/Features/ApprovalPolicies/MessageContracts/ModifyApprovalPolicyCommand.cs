/*
 * Describes the input for changing an existing approval policy: the same fields as creation plus
 * the policy id. The handler applies it as a full replacement, so tags and approvers left out of
 * the command are cleared rather than kept.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ApprovalPolicy;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class ModifyApprovalPolicyCommand : ICommand<ModifyApprovalPolicyCommand, ApprovalPolicyResource>
    {
        /// <summary>
        /// Defaulting to empty collections lets the handler call Any() on these without a null
        /// check.
        /// </summary>
        [Optional]
        public ReferenceCollection<UserId> ApprovingUserIds { get; set; } = new();
        [Optional]
        public ReferenceCollection<TeamId> ApprovingTeamIds { get; set; } = new();

        protected ModifyApprovalPolicyCommand() // needed for round tripping in spec
        {
        }

        public ModifyApprovalPolicyCommand(
            SpaceId spaceId,
            ApprovalPolicyId id,
            string name
        )
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }

        [Required]
        public ApprovalPolicyId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The name is required on every modification and must be 1 to 200 characters long.
        /// </summary>
        [Required(ErrorMessage = "Please provide a display name.")]
        [MinLength(1), MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        [Optional]
        public IReadOnlyList<TagCanonicalIdOrName>? ProjectTags { get; set; }

        [Optional]
        public IReadOnlyList<TagCanonicalIdOrName>? EnvironmentTags { get; set; }

        /// <summary>
        /// A null threshold passes the range check and is handed unchanged to the policy.
        /// </summary>
        [Optional]
        [Range(1, 100)]
        public int? MinimumApproversRequired { get; set; }
    }
}
