/*
 * Fetches one compliance policy by slug at a given git reference for the BFF surface and returns
 * the mediator's response as it is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.CompliancePolicies.Bff;

public class GetCompliancePolicyBySlugBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetCompliancePolicyBySlugBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("{gitRef}/policies/{slug}")]
    public async Task<GetCompliancePolicyBySlugBffResponse> GetCompliancePolicyBySlugBff(
        GetCompliancePolicyBySlugBffRequest request, CancellationToken cancellationToken)
    {
        // Nothing is unwrapped, so the handler's response object becomes the body directly.
        var response = await mediator.Request(request, cancellationToken);
        return response;
    }
}
