/*
 * Updates an installed community action template, optionally within a named space, by sending an
 * update command through the mediator and returning the action template from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.CommunityActionTemplates;

public class UpdateCommunityActionTemplateInstallationController : SystemScopedApiController
{
    readonly IMediator mediator;

    public UpdateCommunityActionTemplateInstallationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both PUT routes reach this action, and the second only adds an actiontemplatespaceId
    /// segment, so one handler serves both the space-specific form and the form without a space.
    /// </summary>
    [NoBody]
    [HttpPut("communityactiontemplates/{id}/installation")]
    [HttpPut("communityactiontemplates/{id}/installation/{actiontemplatespaceId}")]
    public async Task<ActionTemplateResource> UpdateCommunityActionTemplateInstallation(UpdateCommunityActionTemplateInstallationCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response.ActionTemplateResource;
    }
}
