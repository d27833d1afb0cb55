/*
 * Serves a system-scoped lookup of project groups, binding an Ids filter from comma-delimited
 * input and returning the mediator response as is.
 */
#nullable enable

using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.ProjectGroups;

/// <summary>
/// Derives from SystemScopedBffController, the only base here without ApiController in its name.
/// </summary>
public class GetAllProjectGroupsLookupAcrossAllSpacesBffController : SystemScopedBffController
{
    private readonly IMediator mediator;

    public GetAllProjectGroupsLookupAcrossAllSpacesBffController(IMediator mediator) => this.mediator = mediator;

    /// <summary>
    /// Ids is the only property named for comma-delimited binding on this request.
    /// </summary>
    [HttpGet("projectgroups/lookup")]
    public async Task<GetAllProjectGroupsLookupAcrossAllSpacesBffResponse> GetAllProjectGroupsLookupAcrossAllSpacesBff(
        [StringDelimitedByCommaSupportEnabled("Ids")] GetAllProjectGroupsLookupAcrossAllSpacesBffRequest request,
        CancellationToken cancellationToken)
        => await mediator
            .Request<GetAllProjectGroupsLookupAcrossAllSpacesBffRequest, GetAllProjectGroupsLookupAcrossAllSpacesBffResponse>(request, cancellationToken);
}
