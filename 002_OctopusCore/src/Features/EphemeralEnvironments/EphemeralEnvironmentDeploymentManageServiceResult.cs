/*
 * Pairs a deployment precondition state with the reason explaining it.
 */
namespace Octopus.Core.Features.EphemeralEnvironments;

public record EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState State, string Reason);
