/*
 * Empty reply to DeleteParentEnvironmentCommand; it carries no data beyond marking completion.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class DeleteParentEnvironmentResponse
{
    public DeleteParentEnvironmentResponse()
    {
    }
}
