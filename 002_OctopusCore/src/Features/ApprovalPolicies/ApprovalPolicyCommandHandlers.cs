/*
 * Handles commands that create and delete approval policies. Creation first checks that every
 * approving user and team named in the command exists, and it fails with a DomainException that
 * names the missing ones. It then allocates an id, builds the policy with tags chosen by the
 * extended tag sets feature toggle, adds it to the store, and maps the stored model back to a
 * resource with the canonical tag name mapper. Deletion loads the policy by id and removes it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.ApprovalPolicies.Mapping;
using Octopus.Core.Features.Capabilities;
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
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ApprovalPolicies
{
    public class CreateApprovalPolicyCommandHandler : IHandleCommand<CreateApprovalPolicyCommand, ApprovalPolicyResource>
    {
        private readonly IDocumentStore<Model.ApprovalPolicy.ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
        private readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
        private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        private readonly ITagAssignmentValidator tagSetTypeValidator;
        private readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateApprovalPolicyCommandHandler(
            IDocumentStore<Model.ApprovalPolicy.ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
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

        public async Task<ApprovalPolicyResource> Handle(CreateApprovalPolicyCommand command,
            CancellationToken cancellationToken)
        {
            // The approver check runs before an id is allocated or anything is added, so a missing
            // user or team throws before the policy store is touched.
            await EnsureApproversExist(command, cancellationToken);

            var newPolicy = await CreateApprovalPolicyFromCommand(command, cancellationToken);
            await approvalPolicyDocumentStore.Add(newPolicy, cancellationToken);

            // The same mapper used for reading policies turns the new policy into the returned
            // resource, so a create response has the same shape as a later get.
            return newPolicy.ToApprovalPolicyResource(canonicalTagNameMapper);
        }

        /// <summary>
        /// Finds missing approvers by asking each store for the requested ids and keeping those
        /// that did not come back. For example, if the command names users U1 and U2 and the store
        /// returns only U1, then nonExistentUsers holds U2's value.
        /// </summary>
        private async Task EnsureApproversExist(CreateApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            var nonExistentUsers = new List<string>();
            var nonExistentTeams = new List<string>();

            // An empty list skips the store call, and its missing list stays empty.
            if (command.ApprovingUserIds.Any())
            {
                var users = await userDocumentStore.TryGetManyAsync(command.ApprovingUserIds, cancellationToken);
                var existingUserIds = users.Select(x => x.Id).ToList();

                nonExistentUsers = command
                    .ApprovingUserIds
                    .Where(u => !existingUserIds.Contains(u)).Select(u => u.Value)
                    .ToList();

            }

            if (command.ApprovingTeamIds.Any())
            {
                // Team lookups are limited to the command's space through
                // ForSpecificSpaceAndSystem, and the team store is keyed by string, so ids are
                // turned into strings for both the lookup and the comparison.
                var teams = await teamDocumentStore
                    .ForSpecificSpaceAndSystem(command.SpaceId)
                    .TryGetManyAsync(command.ApprovingTeamIds.Select(t => t.Value.ToString()).ToList(),
                        cancellationToken);
                
                var existingTeamIds = teams.Select(x => x.Id).ToList();
                
                nonExistentTeams = command
                    .ApprovingTeamIds
                    .Where(u => !existingTeamIds.Contains(u.Value.ToString())).Select(u => u.Value.ToString())
                    .ToList();
            }
            
            if (nonExistentUsers.Any() || nonExistentTeams.Any())
            {
                // Missing teams are listed before missing users, and Union drops duplicates. For
                // example, teams [T1] and users [U1, U1] give "The following resources were not
                // found: T1, U1".
                throw new DomainException("The following resources were not found: " + string.Join(", ",
                    nonExistentTeams.Union(nonExistentUsers)));
            }
        }

        /// <summary>
        /// A null or empty list gives null, not an empty list. Otherwise the validator checks the
        /// assignments against the given scope and its results are turned into canonical ids.
        /// </summary>
        private IReadOnlyList<TagCanonicalId>? ValidateAndConvertTags(
            IReadOnlyList<TagCanonicalIdOrName>? tags,
            TagSetScope scope)
        {
            if (!tags.IsNullOrEmpty())
            {

                return tagSetTypeValidator.ValidateAndConvertTagAssignments(tags.ToList(), scope)
                    .Select(t => t.ToTagCanonicalId()).ToList();
            }

            return null;
        }

        
        /// <summary>
        /// Maps each tag's value to a canonical name through the mapper, drops tags for which the
        /// mapper returns null, and gives null for null or empty input.
        /// </summary>
        private IReadOnlyList<TagCanonicalIdOrName>? ConvertTagsToCanonicalName(
            IReadOnlyList<TagCanonicalIdOrName>? tags,
            TagSetScope scope)
        {
            if (!tags.IsNullOrEmpty())
            {
                return tags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value)).WhereNotNull()
                    .Select(t => t.ToTagCanonicalIdOrName()).ToList();
            }

            return null;
        }

        private async Task<Model.ApprovalPolicy.ApprovalPolicy> CreateApprovalPolicyFromCommand(
            CreateApprovalPolicyCommand command, CancellationToken cancellationToken)
        {
            // The id is taken from the store before the policy object exists, because the
            // constructor needs it.
            var approvalPolicyId = await approvalPolicyDocumentStore.AllocateId(cancellationToken);
            
            var newPolicy = new Model.ApprovalPolicy.ApprovalPolicy(
                approvalPolicyId,
                command.SpaceId,
                command.Name,
                command.Description,
                command.MinimumApproversRequired);
            
            var extendedTagSetsEnabled = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);
            // When the toggle is on, validated tags are set, and null input passes null through
            // the ?. operator. When it is off, any tags in the command are ignored and both tag
            // collections are set to empty.
            if (extendedTagSetsEnabled)
            {
                newPolicy.ChangeProjectTags(ValidateAndConvertTags(command.ProjectTags, TagSetScopes.Project)?.ToReferenceCollection());
                newPolicy.ChangeEnvironmentTags(ValidateAndConvertTags(command.EnvironmentTags, TagSetScopes.Environment)?.ToReferenceCollection());
            }
            else
            {
                newPolicy.ChangeProjectTags(new ReferenceCollection<TagCanonicalId>());
                newPolicy.ChangeEnvironmentTags(new ReferenceCollection<TagCanonicalId>());
            }
            
            // The ?. operator hands null to the policy when the command's id list is null.
            newPolicy.ChangeApprovingUserIds(command.ApprovingUserIds?.ToReferenceCollection());
            newPolicy.ChangeApprovingTeamIds(command.ApprovingTeamIds?.ToReferenceCollection());
            return newPolicy;
        }

    }

    /// <summary>
    /// Deletes a policy by first loading it by id and then removing that loaded document; the
    /// response carries no data.
    /// </summary>
    public class DeleteApprovalPolicyCommandHandler : IHandleCommand<DeleteApprovalPolicyCommand, DeleteApprovalPolicyResponse>
    {
        private readonly IDocumentStore<Model.ApprovalPolicy.ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;

        public DeleteApprovalPolicyCommandHandler(IDocumentStore<Model.ApprovalPolicy.ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore)
        {
            this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
        }

        public async Task<DeleteApprovalPolicyResponse> Handle(DeleteApprovalPolicyCommand command,
            CancellationToken cancellationToken)
        {
            var policy = await approvalPolicyDocumentStore.GetAsync(command.Id, cancellationToken);
            await approvalPolicyDocumentStore.Remove(policy, cancellationToken, true);
            return new DeleteApprovalPolicyResponse();
        }
    }
}
