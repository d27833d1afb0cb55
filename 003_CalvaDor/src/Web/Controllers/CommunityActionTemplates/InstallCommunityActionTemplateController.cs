/*
 * Installs a community action template, optionally into a named space, by sending an install
 * command through the mediator and answering with a Created result that carries the resulting
 * action template.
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

public class InstallCommunityActionTemplateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public InstallCommunityActionTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [NoBody]
    [HttpPost("communityactiontemplates/{id}/installation")]
    [HttpPost("communityactiontemplates/{id}/installation/{actiontemplatespaceId}")]
    public async Task<CreatedResult<ActionTemplateResource>> InstallCommunityActionTemplate(InstallCommunityActionTemplateCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // The location comes from the resource's Self link, run through Url.Content so that a path
        // starting with '~' resolves against the app base, which means the resource must carry a
        // Self link.
        return Created(Url.Content(response.ActionTemplateResource.Links["Self"].ToString()), response.ActionTemplateResource);
    }
}
