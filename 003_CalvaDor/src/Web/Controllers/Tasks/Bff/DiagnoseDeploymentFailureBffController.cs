/*
 * Runs a failure diagnosis for the task given by {id} and streams the result as server-sent
 * events. The command goes through the mediator, and SseResultFactory wraps the Events it returns.
 * The controller uses a primary constructor and is gated by AiFeatureToggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Infrastructure;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Streaming;

namespace CalvaDor.Web.Controllers.Tasks.Bff;

[FeatureToggle(typeof(AiFeatureToggle))]
public class DiagnoseDeploymentFailureBffController(IMediator mediator, SseResultFactory sseResultFactory) : MixedScopedBffController
{
    [HttpPost("tasks/{id}/diagnose-failure")]
    [ProducesResponseType(401)]
    public async Task<IResult> DiagnoseDeploymentFailureBff(DiagnoseDeploymentFailureBffCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<DiagnoseDeploymentFailureBffCommand, DiagnoseDeploymentFailureBffResponse>(command, cancellationToken);
        // "deployment-failure" is passed with the events to SseResultFactory.Create, which builds
        // the IResult that is returned.
        return sseResultFactory.Create(response.Events, "deployment-failure");
    }
}
