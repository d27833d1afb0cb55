/*
 * Handles POST requests that create a process template on a given git ref and return it in a
 * CreatedResult with an empty location. The bound command goes to the mediator, and only the
 * template resource from the mediator's response is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using ProcessTemplateResource = Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts.ProcessTemplateResource;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class CreateProcessTemplateBffController: SystemScopedBffController {
    readonly IMediator mediator;
    
    public CreateProcessTemplateBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/{gitRef}/processtemplates")]
    public async Task<CreatedResult<ProcessTemplateResource>> CreateProcessTemplateBff(CreateProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);

        return new CreatedResult<ProcessTemplateResource>("", response.Resource);
    }
}
