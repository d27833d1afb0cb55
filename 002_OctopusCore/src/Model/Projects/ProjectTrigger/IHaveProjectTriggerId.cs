/*
 * Exposes the ProjectTriggerId of a type that identifies a project trigger.
 */
using CalvaDor.MessageContracts.Features.ProjectTriggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public interface IHaveProjectTriggerId
    {
        ProjectTriggerId ProjectTriggerId { get; }
    }
}
