/*
 * Handles the publish action for a process template at a git ref and slug. The mediator runs the
 * command, and the version resource it returns is wrapped in a CreatedResult with an empty
 * location.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using ProcessTemplateVersionResource = Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts.ProcessTemplateVersionResource;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class PublishProcessTemplateBffController: SystemScopedBffController {
    readonly IMediator mediator;
    
    public PublishProcessTemplateBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/processtemplates/{slug}/publish")]
    public async Task<CreatedResult<ProcessTemplateVersionResource>> PublishProcessTemplateBff(PublishProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);

        return new CreatedResult<ProcessTemplateVersionResource>("", response.Resource);
    }
}
