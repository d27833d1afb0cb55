/*
 * Defines a trigger action that creates and deploys a new release to one environment, with an
 * optional Git reference. Like the latest-release action, it rejects any tenant tags or variables
 * with DomainException. The public constructor validates the environment through
 * ChangeEnvironmentId, while the parameterless JSON constructor leaves it unset. DeepClone goes
 * through a private copy constructor that copies the environment id and the Git reference.
 */
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class DeployNewReleaseAction : ScopedDeploymentAction
    {      
        [JsonConstructor]
        protected DeployNewReleaseAction() : base(TriggerActionType.DeployNewRelease) { }
        
        public DeployNewReleaseAction(DeploymentEnvironmentId environmentId) : base(TriggerActionType.DeployNewRelease)
        {
            ChangeEnvironmentId(environmentId);
        }
        
        private DeployNewReleaseAction(DeployNewReleaseAction source) : base(source)
        {
            EnvironmentId = source.EnvironmentId;
            // The ?. keeps a null reference null in the copy; a set reference is copied through
            // its own DeepClone.
            VersionControlReference = source.VersionControlReference?.DeepClone();
        }

        public DeploymentEnvironmentId EnvironmentId { get; private set;}
        
        public GitReference? VersionControlReference { get; set;}
        
        public override ReferenceCollection TenantTags
        {
            get => base.TenantTags;  
            set
            {
                // Empty collections pass and are stored; any entry rejects the assignment.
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

        public void ChangeEnvironmentId(DeploymentEnvironmentId environmentId)
        {
            // A null id, or an id whose Value is null or empty, throws before assignment, so a
            // failed call leaves EnvironmentId unchanged.
            if (environmentId == null || string.IsNullOrEmpty(environmentId.Value))
                throw new DomainException("Please select an environment to deploy a new release to");

            EnvironmentId = environmentId;
        }
        public override DeployNewReleaseAction DeepClone()
        {
            return new DeployNewReleaseAction(this);
        }
    }
}
