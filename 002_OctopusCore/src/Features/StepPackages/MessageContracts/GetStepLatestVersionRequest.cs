/*
 * Request contract asking for the latest version of a single step, which the required StepId
 * string identifies.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    [MessageContract]
    public class GetStepLatestVersionRequest : IRequest<GetStepLatestVersionRequest, GetStepLatestVersionResponse>
    {
        [Required]
        public string StepId { get; set; }
    }
}
