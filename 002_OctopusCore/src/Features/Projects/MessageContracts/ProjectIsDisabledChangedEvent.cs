/*
 * Announces that a project's disabled flag changed. It carries the flag value, the space and the
 * user who made the change, all set once through the primary constructor. None of these properties
 * is marked Required.
 */
#nullable enable
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectIsDisabledChangedEvent(
        ProjectId projectId,
        bool isDisabled,
        UserId performedBy,
        SpaceId spaceId)
        : IEvent
    {
        public ProjectId ProjectId { get; } = projectId;
        public bool IsDisabled { get; } = isDisabled;
        public SpaceId SpaceId { get; } = spaceId;
        public UserId PerformedBy { get; } = performedBy;
    }
}
