/*
 * Empty reply for DeleteProjectTriggerCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class DeleteProjectTriggerResponse
    {
    }
}
