using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.MessageContracts;

/// <summary>
/// Kept only so stored events can still be deserialized; do not raise it or remove it.
/// </summary>
[Obsolete("This event is no longer used; we must retain it so that we can deserialize old events.")]
[MessageContract]
public class ReleaseDeletedEvent : IEvent
{
    /// <summary>
    ///     An event representing an <see cref="ReleaseResource">Release</see> being deleted from the system.
    /// </summary>
    /// <param name="release">The deleted release</param>
    public ReleaseDeletedEvent(ReleaseResource release)
    {
        Release = release;
    }

    protected ReleaseDeletedEvent()
    {
    }

    /// <summary>
    /// Get-only, so it is filled only through the constructor; deserialization has to bind it
    /// through the constructor.
    /// </summary>
    [Required]
    public ReleaseResource Release { get; }
}
