using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model
{
    /// <summary>
    /// Implemented by an entity that can be limited to specific environments.
    /// </summary>
    public interface ILimitedToEnvironment
    {
        /// <summary>
        /// Environments this entity is limited to.
        /// </summary>
        ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }
    }
}
