/*
 * Returns the versions of a compliance policy, identified by slug, as the array the mediator
 * produces.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class GetCompliancePolicyVersionsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCompliancePolicyVersionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no {gitRef} segment, unlike the create, modify and publish routes, so
    /// versions are looked up by slug alone.
    /// </summary>
    [HttpGet("platformhub/policies/{slug}/versions")]
    public async Task<CompliancePolicyVersionResource[]> GetCompliancePolicyVersions(
        GetCompliancePolicyVersionsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response;
    }
}
