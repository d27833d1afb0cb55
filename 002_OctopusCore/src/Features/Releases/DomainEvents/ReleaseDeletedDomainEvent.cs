/*
 * Domain event that carries the deleted Release model, set once in the constructor and read-only
 * afterwards.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Releases.DomainEvents;

public class ReleaseDeletedDomainEvent : IDomainEvent
{
    [Required]
    public Release Release { get; }

    public ReleaseDeletedDomainEvent(Release release)
    {
        Release = release;
    }
}
