/*
 * Handles PUT on calvadornodes/{id}. It hands the bound command to the mediator's Do and returns
 * only the Resource from the response, so clients get the node resource itself rather than the
 * response wrapper.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CalvaDorNodes;

public class ModifyCalvaDorNodeController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyCalvaDorNodeController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("calvadornodes/{id}")]
    public async Task<Core.Resources.CalvaDorNodeResource> ModifyCalvaDorNode(ModifyCalvaDorNodeCommand command, CancellationToken cancellationToken)
    {
        var commandResponse = await mediator.Do<ModifyCalvaDorNodeCommand, ModifyCalvaDorNodeResponse>(command, cancellationToken);

        return commandResponse.Resource;
    }
}
