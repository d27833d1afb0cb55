/*
 * Event carrying a deleted release, marked obsolete with the error flag set, so any code that
 * references it fails to compile and is pointed to ReleaseDeletedEvent.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    [System.Obsolete("Use ReleaseDeletedEvent", true)]
    public class DeleteReleaseByIdEvent : IEvent
    {
        public DeleteReleaseByIdEvent(Release release)
        {
            Release = release;
        }

        [Required]
        public Release Release { get; }
    }
}
