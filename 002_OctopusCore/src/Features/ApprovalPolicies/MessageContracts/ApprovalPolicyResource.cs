/*
 * Carries an approval policy's space, id, name, description, tag names, approver threshold and
 * approver ids as a message contract; the constructor sets each of the four lists to an empty one,
 * so none starts out null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Model.ApprovalPolicy;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class ApprovalPolicyResource
    {
        public ApprovalPolicyResource(
            SpaceId spaceId,
            ApprovalPolicyId id,
            string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            ProjectTags = Array.Empty<string>();
            EnvironmentTags = Array.Empty<string>();
            // A resource built without an explicit threshold reports two required approvers.
            MinimumApproversRequired = 2;
            ApprovingUserIds = Array.Empty<UserId>();
            ApprovingTeamIds = Array.Empty<TeamId>();
        }

        /// <summary>
        /// Identity and name can only be set from the constructor or a derived class, while the
        /// remaining members stay settable, as the mapping's object initializer needs.
        /// </summary>
        public SpaceId SpaceId { get; protected set; }
        public ApprovalPolicyId Id { get; protected set; }
        public string Name { get; protected set; }
        public string? Description { get; set; }
        public IReadOnlyList<string?> ProjectTags { get; set; }
        public IReadOnlyList<string?> EnvironmentTags { get; set; }
        public int MinimumApproversRequired { get; set; }
        public IReadOnlyList<UserId> ApprovingUserIds { get; set; }
        public IReadOnlyList<TeamId> ApprovingTeamIds { get; set; }
    }
}
