/*
 * Exposes a GET of {gitRef}/compliance-policies on the SystemScopedBffController base. It sends
 * the bound GetAllCompliancePoliciesBffRequest to the mediator's Request and returns the
 * GetAllCompliancePoliciesBffResponse as produced.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.CompliancePolicies.Bff;

public class GetAllCompliancePoliciesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetAllCompliancePoliciesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The route starts with the {gitRef} value rather than fixed text, so a path such as
    /// main/compliance-policies reaches this action with gitRef main.
    /// </summary>
    [HttpGet("{gitRef}/compliance-policies")]
    public async Task<GetAllCompliancePoliciesBffResponse> GetAllCompliancePoliciesBff(GetAllCompliancePoliciesBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetAllCompliancePoliciesBffRequest, GetAllCompliancePoliciesBffResponse>(request, cancellationToken);
    }
}
