/*
 * Empty reply to a delete; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class DeleteDeploymentFreezeResponse
{
    public DeleteDeploymentFreezeResponse()
    {
    }
}
