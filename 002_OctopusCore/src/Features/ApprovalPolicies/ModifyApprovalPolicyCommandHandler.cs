/*
 * Applies a modify command to a stored approval policy. It loads the policy by id, checks that
 * each named user and team exists, overwrites the policy's fields from the command, saves it and
 * returns it mapped to a resource. The existence check runs before any field is changed, so a
 * missing approver raises a DomainException and the store is not updated. Tag handling depends on
 * a feature toggle that is read on each call.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApprovalPolicies.Mapping;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ApprovalPolicies
{
    public class ModifyApprovalPolicyCommandHandler : IHandleCommand<ModifyApprovalPolicyCommand, ApprovalPolicyResource>
    {
        /// <summary>
        /// Team documents are keyed by plain strings, so team ids are compared through their Value.
        /// </summary>
        readonly IDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
        readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        /// <summary>
        /// Turns tag ids or names into validated tag assignments for a given tag set scope.
        /// </summary>
        readonly ITagAssignmentValidator tagSetTypeValidator;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ModifyApprovalPolicyCommandHandler(
            IDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
            IReadOnlyDocumentStore<Team, string> teamDocumentStore,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            ITagAssignmentValidator tagSetTypeValidator,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
            this.teamDocumentStore = teamDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.tagSetTypeValidator = tagSetTypeValidator;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<ApprovalPolicyResource> Handle(ModifyApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            var existingPolicy = await approvalPolicyDocumentStore.GetAsync(command.Id, cancellationToken);

            await EnsureApproversExist(command, cancellationToken);

            var updatedPolicy = await UpdateApprovalPolicy(existingPolicy, command, cancellationToken);

            // Saving happens only after the approver check and every field change have succeeded.
            await approvalPolicyDocumentStore.Update(updatedPolicy, cancellationToken);

            return updatedPolicy.ToApprovalPolicyResource(canonicalTagNameMapper);
        }

        async Task EnsureApproversExist(ModifyApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            // Each list stays empty when the command names no approvers of that kind, so a command
            // with no approvers passes without touching the stores.
            var nonExistentUsers = new List<string>();
            var nonExistentTeams = new List<string>();

            if (command.ApprovingUserIds.Any())
            {
                // Users are fetched in one batch, and any requested id absent from the results is
                // recorded by its string value.
                var users = await userDocumentStore.TryGetManyAsync(command.ApprovingUserIds, cancellationToken);
                var existingUserIds = users.Select(x => x.Id).ToList();
                nonExistentUsers = command.ApprovingUserIds
                    .Where(u => !existingUserIds.Contains(u))
                    .Select(u => u.Value)
                    .ToList();
            }

            if (command.ApprovingTeamIds.Any())
            {
                // The team lookup goes through ForSpecificSpaceAndSystem with the command's space
                // and uses raw string keys, so ids are unwrapped to Value both for the query and
                // for the comparison.
                var teams = await teamDocumentStore
                    .ForSpecificSpaceAndSystem(command.SpaceId)
                    .TryGetManyAsync(command.ApprovingTeamIds.Select(t => t.Value).ToList(), cancellationToken);

                var existingTeamIds = teams.Select(x => x.Id).ToList();
                nonExistentTeams = command.ApprovingTeamIds
                    .Where(u => !existingTeamIds.Contains(u.Value))
                    .Select(u => u.Value)
                    .ToList();
            }

            // Missing teams are listed before missing users, and Union removes repeats; with team
            // Teams-5 and user Users-9 missing, the message ends in "Teams-5, Users-9".
            if (nonExistentUsers.Any() || nonExistentTeams.Any())
                throw new DomainException("The following resources were not found: " +
                    string.Join(", ", nonExistentTeams.Union(nonExistentUsers).ToList()));
        }

        /// <summary>
        /// Returns null, hidden from the nullable checker by the trailing !, when no tags were
        /// given; otherwise the validator's assignments are turned into canonical ids. Callers
        /// treat null and empty alike.
        /// </summary>
        IReadOnlyList<TagCanonicalId> ValidateAndConvertTags(IReadOnlyList<TagCanonicalIdOrName> tags, TagSetScope scope)
        {
            return (tags.IsNullOrEmpty() ? null : tagSetTypeValidator.ValidateAndConvertTagAssignments(tags.ToList(), scope).Select(t => t.ToTagCanonicalId()).ToList())!;
        }

        async Task<ApprovalPolicy> UpdateApprovalPolicy(ApprovalPolicy existingPolicy, ModifyApprovalPolicyCommand command, CancellationToken ct)
        {
            // Name and description are passed straight from the command, including a null
            // description.
            existingPolicy.ChangeName(command.Name);
            existingPolicy.ChangeDescription(command.Description);

            // The toggle is awaited on every modification; when it is enabled, given tags replace
            // the stored ones and omitted tags become an empty collection.
            if (await extendedTagSetsFeatureToggle.IsEnabled(ct))
            {
                var projectTags = ValidateAndConvertTags(command.ProjectTags, TagSetScopes.Project);
                existingPolicy.ChangeProjectTags(projectTags.IsNullOrEmpty() ?
                    new ReferenceCollection<TagCanonicalId>() :
                    projectTags.ToReferenceCollection());

                var environmentTags = ValidateAndConvertTags(command.EnvironmentTags, TagSetScopes.Environment);
                existingPolicy.ChangeEnvironmentTags(environmentTags.IsNullOrEmpty() ?
                    new ReferenceCollection<TagCanonicalId>() :
                    environmentTags.ToReferenceCollection());
            }
            else
            {
                // Clear tags if feature is not enabled
                existingPolicy.ChangeProjectTags(new ReferenceCollection<TagCanonicalId>());
                existingPolicy.ChangeEnvironmentTags(new ReferenceCollection<TagCanonicalId>());
            }

            // The threshold is passed on as the command's nullable value, and the approver lists
            // below replace the stored ones wholesale, so an empty list removes every approver.
            existingPolicy.ChangeMinimumApproversRequired(command.MinimumApproversRequired);
            existingPolicy.ChangeApprovingUserIds(command.ApprovingUserIds.Any()
                ? command.ApprovingUserIds.ToReferenceCollection()
                : new ReferenceCollection<UserId>());
            existingPolicy.ChangeApprovingTeamIds(command.ApprovingTeamIds.Any()
                ? command.ApprovingTeamIds.ToReferenceCollection()
                : new ReferenceCollection<TeamId>());

            // The same instance that was loaded is returned after mutation, and Handle then saves
            // it.
            return existingPolicy;
        }
    }
}
