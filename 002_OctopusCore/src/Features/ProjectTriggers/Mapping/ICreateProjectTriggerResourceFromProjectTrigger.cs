/*
 * Declares a synchronous mapping from a ProjectTrigger model to a ProjectTriggerResource, with no
 * cancellation token.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ProjectTriggers.Mapping;

public interface ICreateProjectTriggerResourceFromProjectTrigger
{
    ProjectTriggerResource Create(ProjectTrigger source);
}
