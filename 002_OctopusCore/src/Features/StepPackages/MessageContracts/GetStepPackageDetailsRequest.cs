/*
 * Request contract for one step package's details; callers must give both the package id and the
 * exact version string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    [MessageContract]
    public class GetStepPackageDetailsRequest : IRequest<GetStepPackageDetailsRequest, GetStepPackageDetailsResponse>
    {
        [Required]
        public string StepPackageId { get; set; }

        [Required]
        public string StepPackageVersion { get; set; }
    }
}
