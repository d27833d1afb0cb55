/*
 * Converts a stored approval policy into the resource that the modify handler returns, turning tag
 * ids into canonical tag names through the supplied mapper and copying approver ids into new
 * arrays.
 */
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ApprovalPolicies.Mapping
{
    static class ApprovalPolicyExtensionMethods
    {
        public static ApprovalPolicyResource ToApprovalPolicyResource(
            this ApprovalPolicy source,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            // Null or empty source collections become empty ones. For tags, each id is resolved to
            // its canonical name, and any id the mapper returns null for is dropped, so three
            // project tags with one unresolved id yield a list of two names.
            return new ApprovalPolicyResource(
                    source.SpaceId, source.Id, source.Name)
            {
                Description = source.Description,
                ProjectTags = source.ProjectTags.IsNullOrEmpty()
                    ? new List<string>()
                    : source.ProjectTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value)).WhereNotNull().ToList(),
                EnvironmentTags = source.EnvironmentTags.IsNullOrEmpty()
                    ? new List<string>()
                    : source.EnvironmentTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value)).WhereNotNull().ToList(),
                MinimumApproversRequired = source.MinimumApproversRequired,
                ApprovingUserIds = source.ApprovingUserIds.IsNullOrEmpty()
                ? System.Array.Empty<UserId>()
                : source.ApprovingUserIds.ToArray(),
                ApprovingTeamIds = source.ApprovingTeamIds.IsNullOrEmpty()
                ? System.Array.Empty<TeamId>()
                : source.ApprovingTeamIds.ToArray()
            };
        }
    }
}
