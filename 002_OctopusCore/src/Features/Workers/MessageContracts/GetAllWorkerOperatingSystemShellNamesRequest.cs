/*
 * Requests the operating system shell names of the workers in one space. It is scoped only by the
 * space id and answered with a string array in the paired response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkerOperatingSystemShellNamesRequest : IRequest<GetAllWorkerOperatingSystemShellNamesRequest, GetAllWorkerOperatingSystemShellNamesResponse>, ISpaceScoped
    {
        protected GetAllWorkerOperatingSystemShellNamesRequest() { }

        public GetAllWorkerOperatingSystemShellNamesRequest(SpaceId spaceId) =>
            SpaceId = spaceId;

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
