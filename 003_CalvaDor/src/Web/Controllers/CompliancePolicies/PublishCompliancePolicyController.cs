/*
 * Publishes a compliance policy from a git reference by sending the publish command through the
 * mediator and returning the resulting CompliancePolicyVersionResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class PublishCompliancePolicyController : SystemScopedApiController
{
    readonly IMediator mediator;

    public PublishCompliancePolicyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route takes a {gitRef}, yet its result is a version resource, the same type that the
    /// versions endpoints without a gitRef return.
    /// </summary>
    [HttpPost("platformhub/{gitRef}/policies/{slug}/publish")]
    public async Task<CompliancePolicyVersionResource> PublishCompliancePolicy(
        PublishCompliancePolicyCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response;
    }
}
