/*
 * Requests the operating system names of the workers in one space. The space id is the only input,
 * and the names come back as a string array in the paired response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkerOperatingSystemNamesRequest : IRequest<GetAllWorkerOperatingSystemNamesRequest, GetAllWorkerOperatingSystemNamesResponse>, ISpaceScoped
    {
        protected GetAllWorkerOperatingSystemNamesRequest() { }

        public GetAllWorkerOperatingSystemNamesRequest(SpaceId spaceId) =>
            SpaceId = spaceId;

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
