/*
 * Holds the operating system names answered for a GetAllWorkerOperatingSystemNamesRequest, as a
 * required string array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkerOperatingSystemNamesResponse
    {
        protected GetAllWorkerOperatingSystemNamesResponse() {}

        public GetAllWorkerOperatingSystemNamesResponse(string[] names) =>
            Names = names;

        [Required]
        public string[] Names { get; set; }
    }
}
