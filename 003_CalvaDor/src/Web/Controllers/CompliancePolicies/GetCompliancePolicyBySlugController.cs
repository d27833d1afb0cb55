/*
 * Reads a single compliance policy by slug at a git reference through the mediator and returns the
 * CompliancePolicyResource it yields.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class GetCompliancePolicyBySlugController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCompliancePolicyBySlugController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/policies/{slug}")]
    public async Task<CompliancePolicyResource> GetCompliancePolicyBySlug(
        GetCompliancePolicyBySlugRequest request,
        CancellationToken cancellationToken)
    {
        // Here Request yields the resource directly, so no property is unwrapped before it is
        // returned.
        var response = await mediator.Request(request, cancellationToken);
        return response;
    }
}
