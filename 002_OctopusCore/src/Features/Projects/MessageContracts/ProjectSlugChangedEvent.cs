/*
 * Announces a project slug change by project id. Unlike the name-change event, ProjectId here is
 * not marked Required.
 */
#nullable enable
using CalvaDor.MessageContracts;

using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectSlugChangedEvent : IEvent
    {
        protected ProjectSlugChangedEvent()
        {
        }

        public ProjectSlugChangedEvent(ProjectId projectId) => ProjectId = projectId;
        public ProjectId ProjectId { get; }
    }
}
