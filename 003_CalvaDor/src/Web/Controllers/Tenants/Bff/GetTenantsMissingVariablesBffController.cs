/*
 * Answers POST tenants/variables-missing by sending GetTenantsMissingVariablesBffRequest through
 * mediator.Request and returning the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class GetTenantsMissingVariablesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsMissingVariablesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The route takes POST even though the mediator call is a Request and not a Do.
        /// </summary>
        [HttpPost("tenants/variables-missing")]
        public async Task<GetTenantsMissingVariablesBffResponse> GetTenantsMissingVariablesBff(GetTenantsMissingVariablesBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
