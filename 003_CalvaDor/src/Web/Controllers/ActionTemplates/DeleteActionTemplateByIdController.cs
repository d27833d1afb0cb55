/*
 * Deletes an action template by id through two routes that send the same command to the mediator.
 * The legacy route awaits the handler and returns no body, while the /v1 route returns the
 * handler's response object to the caller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class DeleteActionTemplateByIdController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public DeleteActionTemplateByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The handler's result is awaited but discarded, so this route answers with an empty success
    /// response.
    /// </summary>
    [HttpDelete("actionTemplates/{id}")]
    public async Task DeleteActionTemplateById_Legacy(DeleteActionTemplateByIdCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);

    [HttpDelete("actionTemplates/{id}/v1")]
    public async Task<DeleteActionTemplateByIdResponse> DeleteActionTemplateById(DeleteActionTemplateByIdCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
