/*
 * Serves a GET for the variable names of one process template at a git reference, returned as a
 * plain list of strings from the mediator.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class GetProcessTemplateVariableNamesController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateVariableNamesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/processtemplates/{slug}/variables/names")]
    public async Task<List<string>> GetProcessTemplateVariableNames(GetProcessTemplateVariableNamesRequest request, CancellationToken cancellationToken)
    {
        // The response type is List<string> itself, not a wrapper, so the JSON body is a bare
        // array of names.
        return await mediator.Request<GetProcessTemplateVariableNamesRequest, List<string>>(request, cancellationToken);
    }
}
