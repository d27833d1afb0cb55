/*
 * Reply to GetEnvironmentsRequest holding the environments in a ResourceCollection of
 * EnvironmentResource, where GetAllEnvironmentsResponse uses a plain array; the protected
 * constructor leaves Environments null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetEnvironmentsResponse
    {
        public GetEnvironmentsResponse(ResourceCollection<EnvironmentResource> environments)
        {
            this.Environments = environments;
        }

        protected GetEnvironmentsResponse() { }

        [Required(AllowEmptyStrings = false)]
        public ResourceCollection<EnvironmentResource> Environments { get; set; }
    }
}
