/*
 * Lists environments through the v2 route as a paginated collection of BaseEnvironmentV2Resource,
 * handing the bound request straight to the mediator.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Web.Infrastructure.Binders;
// ReSharper disable RouteTemplates.ActionRoutePrefixCanBeExtractedToControllerRoute

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentsControllerV2 : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentsControllerV2(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("environments/v2")]
    public Task<PaginatedCollection<BaseEnvironmentV2Resource>> GetEnvironments([StringDelimitedByCommaSupportEnabled(nameof(GetEnvironmentsRequestV2.Type), nameof(GetEnvironmentsRequestV2.Ids))] GetEnvironmentsRequestV2 request, CancellationToken cancellationToken)
    {
        // Type and Ids are named through nameof in the binder attribute. The mediator's task is
        // returned without await, so the paginated collection reaches the client exactly as the
        // handler built it.
        return mediator.Request<GetEnvironmentsRequestV2, PaginatedCollection<BaseEnvironmentV2Resource>>(request, cancellationToken);
    }
}
