/*
 * Returns the list of variable names the mediator reports for a process template, identified by
 * git ref and slug; only the VariableNames list leaves this method.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

/// <summary>
/// Sits on the system-scoped base, which matches the platformhub prefix in its route.
/// </summary>
public class GetProcessTemplateVariableNamesBffController: SystemScopedBffController
{
    readonly IMediator mediator;
    
    public GetProcessTemplateVariableNamesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("platformhub/{gitRef}/processtemplates/{slug}/variables/names")]
    public async Task<List<string>> GetProcessTemplateVariableNamesBff(GetProcessTemplateVariableNamesBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return response.VariableNames;
    }
}
