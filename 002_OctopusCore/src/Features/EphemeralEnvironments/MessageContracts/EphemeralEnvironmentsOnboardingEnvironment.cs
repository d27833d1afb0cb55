/*
 * Immutable pairing of a deployment environment id with its name, set once by the constructor and
 * exposed through get-only properties.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentsOnboardingEnvironment
{
    public EphemeralEnvironmentsOnboardingEnvironment(DeploymentEnvironmentId id, string name)
    {
        Id = id;
        Name = name;
    }
    
    public DeploymentEnvironmentId Id { get; }
    public string Name { get; }
}
