/*
 * Shares a project template at a git ref through a POST: the bound command runs through the
 * mediator's Do, and its response is returned whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

/// <summary>
/// This is the only controller in this folder without the ExperimentalApi attribute.
/// </summary>
public class ShareProjectTemplateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ShareProjectTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/projecttemplates/{slug}/share")]
    public async Task<ShareProjectTemplateResponse> ShareProjectTemplate(ShareProjectTemplateCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<ShareProjectTemplateCommand, ShareProjectTemplateResponse>(command, cancellationToken);
    }
}
