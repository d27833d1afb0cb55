/*
 * Exposes one POST endpoint that bulk-updates the actions belonging to an action template. It
 * hands the model-bound command to the mediator and returns the handler's response unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class BulkUpdateActionTemplateActionsController : SpaceScopedWithDefaultSpaceApiController
{
    const string GenericErrorMessage = "Request failed. Please check Details property for more information.";

    readonly IMediator mediator;

    public BulkUpdateActionTemplateActionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The route carries the template id. All of the update work happens in the handler reached
    /// through mediator.Do.
    /// </summary>
    [HttpPost("actiontemplates/{id}/actionsUpdate/bulk")]
    public async Task<BulkUpdateActionTemplateActionsResponse> BulkUpdateActionTemplateActions(BulkUpdateActionTemplateActionsCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
