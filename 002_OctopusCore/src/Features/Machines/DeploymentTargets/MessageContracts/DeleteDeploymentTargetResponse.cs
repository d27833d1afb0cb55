/*
 * Carries no data and serves only as the reply type of DeleteDeploymentTargetCommand.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class DeleteDeploymentTargetResponse
{
}
