/*
 * Serves a GET for runbook dashboard task runs in a space, filtered by the request's id and tag
 * lists. It returns only the Resources collection taken from the mediator response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Progression.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Controllers;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Progression;

public class GetRunbookProgressionTaskRunsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetRunbookProgressionTaskRunsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The parameter attribute names seven request properties, EnvironmentIds through TenantTags,
    /// for the StringDelimitedByCommaSupportEnabled binder. A filter property added to the request
    /// needs adding to this list to get the same handling.
    /// </summary>
    [HttpGet("progression/runbooks/taskRuns")]
    [DataVersionCacheEnabled] // No types parameter for this endpoint, as it can have Runbooks, Projects and Environment changes
    public async Task<ResourceCollection<Octopus.Core.Features.Runbooks.MessageContracts.RunbooksDashboardItemResource>> GetRunbookProgressionTaskRuns(
        [StringDelimitedByCommaSupportEnabled(
             "EnvironmentIds",
             "ProjectIds",
             "RunbookIds",
             "RunbookTags",
             "TaskIds",
             "TenantIds",
             "TenantTags")] GetRunbookProgressionTaskRunsRequest request,
        CancellationToken cancellationToken)
        => (await mediator.Request<GetRunbookProgressionTaskRunsRequest, GetRunbookProgressionTaskRunsResponse>(request, cancellationToken)).Resources;
}
