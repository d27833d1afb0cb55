/*
 * Two lifecycle states of an ephemeral environment.
 */
namespace Octopus.Core.Model.Environments;

public enum EphemeralDeploymentEnvironmentState
{
    Available,
    Deprovisioning
}
