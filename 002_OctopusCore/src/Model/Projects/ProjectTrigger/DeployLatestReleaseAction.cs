/*
 * A trigger action that deploys the latest release from one source environment to one destination
 * environment. The public constructor and the two Change methods enforce its rules: exactly one
 * non-null source environment and a destination with a non-empty value. Its setter overrides
 * reject any tenant tags and any variables. The private copy constructor assigns fields directly
 * and skips those checks, on the basis that the source instance already met them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class DeployLatestReleaseAction : ScopedDeploymentAction
    {
        /// <summary>
        /// Defaults to true for new instances; the copy constructor carries the source's value
        /// over.
        /// </summary>
        public bool ShouldRedeployWhenReleaseIsCurrent { get; set; } = true;

        /// <summary>
        /// JSON deserialization sets the properties after construction, so nothing is validated or
        /// assigned here.
        /// </summary>
        [JsonConstructor]
        protected DeployLatestReleaseAction() : base(TriggerActionType.DeployLatestRelease)
        {
        }

        /// <summary>
        /// Goes through the same Change methods as later edits, so a new action cannot be created
        /// with an invalid source or destination.
        /// </summary>
        public DeployLatestReleaseAction(ReferenceCollection<DeploymentEnvironmentId> sourceEnvironmentIds, DeploymentEnvironmentId destinationEnvironmentId)
            : base(TriggerActionType.DeployLatestRelease)
        {
            ChangeSourceEnvironmentIds(sourceEnvironmentIds);
            ChangeDestinationEnvironmentId(destinationEnvironmentId);
        }

        /// <summary>
        /// The copy gets its own ReferenceCollection, so adding ids to the clone's sources does not
        /// change the original's.
        /// </summary>
        private DeployLatestReleaseAction(DeployLatestReleaseAction source)
            : base(source)
        {
            var sourceEnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
            foreach (var id in source.SourceEnvironmentIds)
            {
                sourceEnvironmentIds.Add(id);
            }

            SourceEnvironmentIds = sourceEnvironmentIds;
            DestinationEnvironmentId = source.DestinationEnvironmentId;
            ShouldRedeployWhenReleaseIsCurrent = source.ShouldRedeployWhenReleaseIsCurrent;
        }

        public ReferenceCollection<DeploymentEnvironmentId> SourceEnvironmentIds { get; private set; }

        public DeploymentEnvironmentId DestinationEnvironmentId { get; private set; }

        public override ReferenceCollection TenantTags
        {
            get => base.TenantTags;
            // Only an empty collection is accepted; any tag at all raises a DomainException before
            // the base value changes.
            set
            {
                if (value.Any()) throw new DomainException(TenantTagsNotSupported);
                base.TenantTags = value;
            }
        }

        public override string Variables
        {
            get => base.Variables;
            // Null or the empty string is accepted, and any other text raises a DomainException.
            set
            {
                if (!string.IsNullOrEmpty(value)) throw new DomainException(VariablesNotSupported);
                base.Variables = value;
            }
        }

        [MemberNotNull(nameof(SourceEnvironmentIds))]
        public void ChangeSourceEnvironmentIds(ReferenceCollection<DeploymentEnvironmentId>? sourceEnvironmentIds)
        {
            // Rejects null, an empty collection, or one whose ids are all null. A collection of
            // one null id is caught here, while [a, null] passes and then fails the count check
            // below.
            if (sourceEnvironmentIds == null || !sourceEnvironmentIds.Any() || sourceEnvironmentIds.All(ids => ids == null))
                throw new DomainException("Please select an environment the latest release will be deployed from");

            // Together with the check above, this leaves exactly one non-null id as the only
            // accepted input.
            if (sourceEnvironmentIds.Count != 1)
                throw new DomainException("Only one source environment is allowed for deploy latest release triggers");

            // Keeps the caller's collection itself, so later changes the caller makes to it show
            // up here.
            SourceEnvironmentIds = sourceEnvironmentIds;
        }

        [MemberNotNull(nameof(DestinationEnvironmentId))]
        public void ChangeDestinationEnvironmentId(DeploymentEnvironmentId? destinationEnvironmentId)
        {
            // Rejects both a missing id and an id whose Value is null or empty.
            if (destinationEnvironmentId == null || string.IsNullOrEmpty(destinationEnvironmentId.Value))
                throw new DomainException("Please select an environment to deploy the latest release to");
            DestinationEnvironmentId = destinationEnvironmentId;
        }

        public override DeployLatestReleaseAction DeepClone()
        {
            return new DeployLatestReleaseAction(this);
        }
    }
}
