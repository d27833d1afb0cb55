/*
 * Modifies a compliance policy at a git reference by sending a modify command through the
 * mediator's Do and returning the updated CompliancePolicyResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class ModifyCompliancePolicyController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyCompliancePolicyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The route needs both {gitRef} and {slug}, so a slug alone is not enough to reach this
    /// action.
    /// </summary>
    [HttpPut("platformhub/{gitRef}/policies/{slug}")]
    public async Task<CompliancePolicyResource> ModifyCompliancePolicy(
        ModifyCompliancePolicyCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response;
    }
}
