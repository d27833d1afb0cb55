/*
 * Returns machine policies over HTTP GET as a ResourceCollection taken from the mediator's
 * response, with the request's Ids property named to the StringDelimitedByCommaSupportEnabled
 * binder attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.MachinePolicies
{
    public class GetMachinePoliciesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetMachinePoliciesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("machinepolicies")]
        public async Task<ResourceCollection<MachinePolicyResource>> GetMachinePolicies([StringDelimitedByCommaSupportEnabled(nameof(GetMachinePoliciesRequest.Ids))] GetMachinePoliciesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetMachinePoliciesRequest, GetMachinePoliciesResponse>(request, cancellationToken);
            // The collection is returned as the handler built it; this method adds no filtering or
            // paging.
            return response.MachinePolicyResources;
        }
    }
}
