/*
 * Carries the shell names answered for a GetAllWorkerOperatingSystemShellNamesRequest, as a
 * required string array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkerOperatingSystemShellNamesResponse
    {
        protected GetAllWorkerOperatingSystemShellNamesResponse() {}

        public GetAllWorkerOperatingSystemShellNamesResponse(string[] shellNames) =>
            ShellNames = shellNames;

        [Required]
        public string[] ShellNames { get; set; }
    }
}
