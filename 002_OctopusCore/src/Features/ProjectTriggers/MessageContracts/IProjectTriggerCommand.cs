/*
 * Describes what a project trigger command carries: project and space ids, filter and action
 * resources, and a name and description.
 */
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

public interface IProjectTriggerCommand
{
    public ProjectId ProjectId { get; }
    SpaceId SpaceId { get; }
    TriggerFilterResource Filter { get; }
    TriggerActionResource Action { get; }
    string Name { get; }
    string Description { get; }
}
