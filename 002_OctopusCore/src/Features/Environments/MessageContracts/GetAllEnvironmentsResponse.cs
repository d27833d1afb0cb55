/*
 * Reply to GetAllEnvironmentsRequest holding a plain EnvironmentResource array, with no wrapper
 * such as the ResourceCollection in GetEnvironmentsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetAllEnvironmentsResponse
    {
        protected GetAllEnvironmentsResponse() { }

        /// <summary>
        /// Stores the array reference it is given.
        /// </summary>
        public GetAllEnvironmentsResponse(EnvironmentResource[] environments) { this.Environments = environments; }

        [Required(AllowEmptyStrings = false)]
        public EnvironmentResource[] Environments { get; set; }
    }
}
