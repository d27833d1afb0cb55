/*
 * Models a trigger action that runs a runbook picked either by a single runbook id or by a
 * non-empty set of runbook tags, never both, in the given environments and tenants. Each public
 * constructor and mutator checks its input and throws DomainException with a user-facing message.
 * Switching the runbook selection clears the other mode. Constructors set the runbook id or tags
 * first and then the environments. TenantIds starts empty and can be set freely. DeepClone goes
 * through the copy constructor, which copies the collections without re-running any checks.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public partial class RunRunbookAction : TriggerAction, IRunbookTriggerAction
    {
        const string RunbookMissing = "Please select a runbook to run";
        const string RunbookOrTagsMissing = "Please select either a runbook or runbook tags";
        const string BothRunbookAndTagsSpecified = "Please select either a runbook or runbook tags, not both";
        const string EnvironmentsMissing = "Please select at least one environment for this runbook trigger";

        /// <summary>
        /// Used for deserialization: it only fixes the action type and leaves every property to be
        /// filled from JSON, without the checks below.
        /// </summary>
        [JsonConstructor]
        protected RunRunbookAction() : base(TriggerActionType.RunRunbook)
        {
        }

        public RunRunbookAction(string runbookId, ReferenceCollection<DeploymentEnvironmentId> environmentIds) : base(TriggerActionType.RunRunbook)
        {
            // On a fresh instance RunbookTags is still null, so the both-specified check in
            // ChangeRunbookId cannot fire here.
            ChangeRunbookId(runbookId);
            ChangeEnvironmentIds(environmentIds);
            TenantIds = new ReferenceCollection<TenantId>();
        }

        public RunRunbookAction(ReferenceCollection<TagCanonicalId> runbookTags, ReferenceCollection<DeploymentEnvironmentId> environmentIds) : base(TriggerActionType.RunRunbook)
        {
            ChangeRunbookTags(runbookTags);
            ChangeEnvironmentIds(environmentIds);
            TenantIds = new ReferenceCollection<TenantId>();
        }

        public string? RunbookId { get; private set; }

        public ReferenceCollection<TagCanonicalId>? RunbookTags { get; private set; }

        public ReferenceCollection<DeploymentEnvironmentId>? EnvironmentIds  { get; private set; }

        public ReferenceCollection<TenantId>? TenantIds { get; set; }

        /// <summary>
        /// Sets the selection in one step and can switch modes. Exactly one of a non-empty id or a
        /// non-empty tag collection must be given. For example, (null, [tagA]) stores the tags and
        /// clears RunbookId, while ("Runbooks-1", [tagA]) throws BothRunbookAndTagsSpecified.
        /// </summary>
        public void ChangeRunbookSelection(string? runbookId, ReferenceCollection<TagCanonicalId>? runbookTags)
        {
            var hasRunbookId = !string.IsNullOrEmpty(runbookId);
            var hasTags = runbookTags is not null && runbookTags.Any();

            if (hasRunbookId && hasTags) throw new DomainException(BothRunbookAndTagsSpecified);
            if (!hasRunbookId && !hasTags) throw new DomainException(RunbookOrTagsMissing);

            if (hasRunbookId)
            {
                // A chosen id must be 1 to 50 characters; a 51-character id is rejected with the
                // RunbookMissing message.
                if (runbookId!.Length > 50 || runbookId.Length < 1)
                    throw new DomainException(RunbookMissing);

                this.RunbookId = runbookId;
                this.RunbookTags = null;
            }
            else
            {
                this.RunbookTags = runbookTags;
                this.RunbookId = null;
            }
        }

        [MemberNotNull(nameof(RunbookId))]
        public void ChangeRunbookId(string? runbookId)
        {
            if (string.IsNullOrEmpty(runbookId))
                throw new DomainException(RunbookMissing);

            if (runbookId!.Length > 50 || runbookId.Length < 1)
                throw new DomainException(RunbookMissing);

            // Unlike ChangeRunbookSelection, this refuses to switch out of tag mode. A caller
            // moving from tags to an id must use ChangeRunbookSelection instead.
            if (this.RunbookTags is not null && this.RunbookTags.Any())
                throw new DomainException(BothRunbookAndTagsSpecified);

            this.RunbookId = runbookId;
            this.RunbookTags = null;
        }

        public void ChangeRunbookTags(ReferenceCollection<TagCanonicalId>? runbookTags)
        {
            if (runbookTags is null || !runbookTags.Any())
                throw new DomainException(RunbookOrTagsMissing);

            // Likewise refuses to switch from id mode to tag mode; only an empty RunbookId lets
            // the tags through.
            if (!string.IsNullOrEmpty(RunbookId))
                throw new DomainException(BothRunbookAndTagsSpecified);

            this.RunbookTags = runbookTags;
            this.RunbookId = null;
        }

        /// <summary>
        /// True only when tags are present and non-empty, so an empty tag collection counts as not
        /// tag-based.
        /// </summary>
        public bool IsTagBased() => this.RunbookTags is not null && this.RunbookTags.Any();

        [MemberNotNull(nameof(EnvironmentIds))]
        public void ChangeEnvironmentIds(ReferenceCollection<DeploymentEnvironmentId>? environmentIds)
        {
            // Rejects a null or empty collection, and one whose entries are all null.
            if (environmentIds == null || !environmentIds.Any() || environmentIds.All(ids => ids == null))
                throw new DomainException(EnvironmentsMissing);

            // Each id's Value must be 1 to 50 characters long; one out-of-range entry rejects the
            // whole collection.
            if (environmentIds.Any(deploymentEnvironmentId => deploymentEnvironmentId.Value.Length > 50 || deploymentEnvironmentId.Value.Length < 1))
                throw new DomainException(EnvironmentsMissing);

            EnvironmentIds = environmentIds;
        }

        /// <summary>
        /// Builds new collection instances, so later edits to the clone's lists leave the source's
        /// lists untouched.
        /// </summary>
        protected RunRunbookAction(RunRunbookAction source) : base(source)
        {
            RunbookId = source.RunbookId;
            RunbookTags = source.RunbookTags is not null ? new ReferenceCollection<TagCanonicalId>(source.RunbookTags) : null;
            EnvironmentIds = source.EnvironmentIds is not null ? new ReferenceCollection<DeploymentEnvironmentId>(source.EnvironmentIds) : null;
            TenantIds = source.TenantIds is not null ? new ReferenceCollection<TenantId>(source.TenantIds) : null;
        }

        public override RunRunbookAction DeepClone() => new RunRunbookAction(this);
    }
}
