/*
 * Exposes a read-only project trigger id for the implementing item.
 */
using CalvaDor.MessageContracts.Features.ProjectTriggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public interface IHaveProjectTriggerId
    {
        ProjectTriggerId ProjectTriggerId { get; }
    }
}
