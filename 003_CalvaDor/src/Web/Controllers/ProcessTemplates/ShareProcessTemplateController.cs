/*
 * Shares a process template, chosen by git reference and slug, by passing the command to the
 * mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

/// <summary>
/// Uses a primary constructor, so mediator is a captured parameter rather than a declared readonly
/// field as in the sibling controllers.
/// </summary>
public class ShareProcessTemplateController(IMediator mediator) : SystemScopedApiController
{
    [HttpPost("platformhub/{gitRef}/processtemplates/{slug}/share")]
    public async Task<ShareProcessTemplateResponse> ShareProcessTemplate(ShareProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
