/*
 * Empty response returned by a completed delete; failures throw instead.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class DeleteDeploymentTargetTagResponse
{
}
