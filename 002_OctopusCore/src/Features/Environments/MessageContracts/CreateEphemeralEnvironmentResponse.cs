/*
 * Returns the id of the created ephemeral environment; the type has only this one constructor, so
 * each instance is built with an id argument.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateEphemeralEnvironmentResponse
{
    public CreateEphemeralEnvironmentResponse(
        DeploymentEnvironmentId id)
    {
        Id = id;
    }

    public DeploymentEnvironmentId Id { get; set; }
}
