/*
 * Defines a trigger action that deploys the latest release to a single environment. It keeps the
 * scoping from ScopedDeploymentAction but rejects tenant tags and variables: assigning any
 * non-empty value throws DomainException. The public constructor validates the environment through
 * ChangeEnvironmentId. The parameterless JSON constructor runs no check, so EnvironmentId stays
 * unset until something assigns it. DeepClone uses a private copy constructor, which copies the
 * environment id and redeploy flag after the base has copied its own state.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class DeployLatestReleaseToEnvironmentAction : ScopedDeploymentAction
    {        
        [JsonConstructor]
        protected DeployLatestReleaseToEnvironmentAction() : base(TriggerActionType.DeployLatestReleaseToEnvironment) { }
        
        public DeployLatestReleaseToEnvironmentAction(DeploymentEnvironmentId environmentId) : base(TriggerActionType.DeployLatestReleaseToEnvironment)
        {
            ChangeEnvironmentId(environmentId);
        }
        
        private DeployLatestReleaseToEnvironmentAction(DeployLatestReleaseToEnvironmentAction source) : base(source)
        {
            EnvironmentId = source.EnvironmentId;
            ShouldRedeployWhenReleaseIsCurrent = source.ShouldRedeployWhenReleaseIsCurrent;
        }

        /// <summary>
        /// Starts as true for every instance, including ones built by the parameterless
        /// constructor.
        /// </summary>
        public bool ShouldRedeployWhenReleaseIsCurrent { get; set; } = true;
        
        public DeploymentEnvironmentId EnvironmentId { get; private set; }

        public override ReferenceCollection TenantTags
        {
            get => base.TenantTags;  
            set
            {
                // An empty collection is accepted and stored; a single entry is enough to reject
                // the whole assignment.
                if (value.Any())
                {
                    throw new DomainException(TenantTagsNotSupported);
                }
                base.TenantTags = value;
            }
        }
        public override string Variables
        {
            get => base.Variables;  
            set
            {
                // Null and empty strings pass; any other text throws.
                if (!string.IsNullOrEmpty(value))
                {
                    throw new DomainException(VariablesNotSupported);
                }
                base.Variables = value;
            }
        }
        
        /// <summary>
        /// Tells nullable analysis that EnvironmentId is set after a normal return, which lets the
        /// public constructor leave it non-null.
        /// </summary>
        [MemberNotNull(nameof(EnvironmentId))]
        public void ChangeEnvironmentId(DeploymentEnvironmentId environmentId)
        {
            // A null id, or one whose Value is null or empty, throws before the property changes,
            // so a failed call keeps the previous environment.
            if (environmentId == null || string.IsNullOrEmpty(environmentId.Value))
                throw new DomainException("Please select an environment to deploy the latest release to");

            EnvironmentId = environmentId;
        }
        
        public override DeployLatestReleaseToEnvironmentAction DeepClone()
        {
            return new DeployLatestReleaseToEnvironmentAction(this);
        }
    }
}
