/*
 * Changes the activation status of a compliance policy version, addressed by slug and version in
 * the route, through the mediator, and returns the resulting CompliancePolicyVersionResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class ModifyCompliancePolicyVersionActivationStatusController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyCompliancePolicyVersionActivationStatusController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Like the versions listing, this route has no {gitRef} segment, so the version is addressed
    /// by slug and version only.
    /// </summary>
    [HttpPost("platformhub/policies/{slug}/versions/{version}/modify-status")]
    public async Task<CompliancePolicyVersionResource> ModifyCompliancePolicyVersionActivationStatus(
        ModifyCompliancePolicyVersionActivationStatusCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response;
    }
}
