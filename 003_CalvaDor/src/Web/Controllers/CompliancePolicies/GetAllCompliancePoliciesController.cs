/*
 * Lists all compliance policies on a git reference under the platformhub routes by forwarding the
 * request to the mediator and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class GetAllCompliancePoliciesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetAllCompliancePoliciesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/policies")]
    public async Task<GetAllCompliancePoliciesResponse> GetAllCompliancePolicies(
        GetAllCompliancePoliciesRequest request,
        CancellationToken cancellationToken)
    {
        // The handler's response type is the body itself, so any change to
        // GetAllCompliancePoliciesResponse changes the shape of this endpoint's output.
        var response = await mediator.Request(request, cancellationToken);
        return response;
    }
}
