/*
 * Event that names, by id only, a release whose version changed. ReleaseId is get-only and is set
 * once by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class ReleaseVersionChangedEvent : IEvent
{
    protected ReleaseVersionChangedEvent()
    {
    }

    public ReleaseVersionChangedEvent(ReleaseId releaseId)
    {
        ReleaseId = releaseId;
    }

    [Required]
    public ReleaseId ReleaseId { get; }
}
