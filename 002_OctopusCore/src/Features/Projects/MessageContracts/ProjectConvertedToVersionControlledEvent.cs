/*
 * Announces that a project was converted to version control, carrying only the project id set by
 * the primary constructor.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectConvertedToVersionControlledEvent(ProjectId projectId) : IEvent
    {
        [Required]
        public ProjectId ProjectId { get; } = projectId;
    }
}
