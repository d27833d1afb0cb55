/*
 * Moves the actions that use an action template to a target version and turns the mediator's
 * outcome into an HTTP reply. Success gives 200 with per-action results. A failed update or one
 * needing a manual merge gives 400 with those results as details. Failed validation gives 400 with
 * the validation errors, and any other outcome throws, so a new outcome value needs its own arm in
 * the switch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Diagnostics.ExceptionErrorMapping;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates
{
    public class UpdateActionTemplateActionsController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// This shared message serves both failed and manual-merge replies. It is the error message
        /// and the single entry in Errors, while the per-action detail travels in Details.
        /// </summary>
        const string GenericErrorMessage = "Request failed. Please check Details property for more information.";

        readonly IMediator mediator;

        public UpdateActionTemplateActionsController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Updates a collection of action templates to a target version as per request.
        /// </summary>
        [HttpPost("actiontemplates/{id}/actionsUpdate")]
        [OpenApiResponse(typeof(ActionUpdateResultResource[]), 200, "ActionUpdateResultResources with details of the results of the update returned")]
        [OpenApiResponse(typeof(Error), 400, "Bad request. Either the payload was not structurally valid or business rules did not permit the operation.")]
        public async Task<ActionResult> UpdateActionTemplateActions(
            UpdateActionTemplateActionsCommand command,
            CancellationToken cancellationToken)
        {
            // The mediator reports failure through Outcome rather than by throwing, so the switch
            // below alone chooses the status code.
            var result = await mediator.Do(command, cancellationToken);

            // ValidationFailures are parsed with a null raw error, marked user-correctable and
            // safe for the caller, then converted to the web API error shape. The discard arm
            // throws on any outcome not listed, so an unknown result never returns 200.
            return result.Outcome switch
            {
                ActionTemplateActionsUpdateOutcome.Success =>
                    Ok(result.Results),
                ActionTemplateActionsUpdateOutcome.UpdateFailed or ActionTemplateActionsUpdateOutcome.ManualMergeRequired =>
                    BadRequest(
                        new Error(GenericErrorMessage)
                        {
                            Details = result.Results, Errors = new[] { GenericErrorMessage }
                        }),
                ActionTemplateActionsUpdateOutcome.ValidationFailed =>
                    BadRequest(ErrorInfo.ParseRawError(raw: null, result.ValidationFailures, ErrorKind.UserCorrectable, ErrorSafety.SafeForCallerEyesOnly).ToWebApiError()),
                _ => throw new Exception($"Invalid outcome: {result.Outcome}")
            };
        }
    }
}
