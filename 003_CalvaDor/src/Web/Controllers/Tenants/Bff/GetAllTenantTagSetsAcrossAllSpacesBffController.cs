/*
 * Exposes a system-scoped BFF GET endpoint that returns tenant tag sets from every space, passing
 * the mediator's response through unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class GetAllTenantTagSetsAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetAllTenantTagSetsAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// No space id is part of this route. It sits under SystemScopedBffController rather than a
        /// space-scoped base class.
        /// </summary>
        [HttpGet("tenants/tagSets")]
        public async Task<GetAllTenantTagSetsAcrossAllSpacesBffResponse> GetAllTenantTagSetsAcrossAllSpacesBff(
            GetAllTenantTagSetsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
