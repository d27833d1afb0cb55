/*
 * Returns the versions the mediator finds for a process template slug under the space-scoped base,
 * passing back only the VersionedProcessTemplates array.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetSharedProcessTemplateVersionsBySlugBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetSharedProcessTemplateVersionsBySlugBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// This route names its parameter processTemplateSlug, unlike the other process template
    /// routes, which use slug.
    /// </summary>
    [HttpGet("processtemplates/{processTemplateSlug}/versions")]
    public async Task<ProcessTemplateVersionResource[]> GetSharedProcessTemplateVersionsBySlugBff(GetSharedProcessTemplateVersionsBySlugBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        return response.VersionedProcessTemplates;
    }
}
