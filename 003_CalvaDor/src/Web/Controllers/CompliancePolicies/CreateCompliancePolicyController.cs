/*
 * Creates a compliance policy on a git reference by sending the command through the mediator and
 * wrapping the returned CompliancePolicyResource in a Created result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CompliancePolicies;

public class CreateCompliancePolicyController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateCompliancePolicyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/policies")]
    public async Task<CreatedResult<CompliancePolicyResource>> CreateCompliancePolicy(
        CreateCompliancePolicyCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // The location argument is left empty, and no link is derived from the created resource.
        return new CreatedResult<CompliancePolicyResource>("", response);
    }
}
