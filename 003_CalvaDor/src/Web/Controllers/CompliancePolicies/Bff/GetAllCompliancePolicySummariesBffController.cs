/*
 * Returns compliance policy summaries for a git reference to the BFF surface by passing the bound
 * request to the mediator and returning its response object unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.CompliancePolicies.Bff;

public class GetAllCompliancePolicySummariesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetAllCompliancePolicySummariesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("{gitRef}/policies/summaries")]
    public async Task<GetAllCompliancePolicySummariesBffResponse> GetAllCompliancePolicySummariesBff(GetAllCompliancePolicySummariesBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        // Unlike the API controllers, this returns the whole response type rather than a single
        // property of it.
        return response;
    }
}
