/*
 * Handles a POST that creates a sample project through the mediator. It answers with a Created
 * result whose location is the project's "Self" link and whose body is the full response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Onboarding.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Onboarding.Bff;

public class CreateSampleProjectBffController(IMediator mediator) : SpaceScopedBffController
{
    [HttpPost("onboarding/sampleProject/create")]
    public async Task<CreatedResult<CreateSampleProjectBffResponse>> CreateSampleProjectBff(CreateSampleProjectBffCommand command, CancellationToken cancellationToken)
    {
        var result = await mediator.Do<CreateSampleProjectBffCommand, CreateSampleProjectBffResponse>(command, cancellationToken);
        // Url.Content maps an app-relative "~/" link onto the request's path base before the link
        // is used as the location.
        return new (Url.Content(result.Project.Links["Self"].ToString()), result);
    }
}
