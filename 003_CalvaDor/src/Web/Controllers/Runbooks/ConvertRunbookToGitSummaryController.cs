/*
 * Returns the summary the mediator produces for the project's git/migrate-runbooks route, passing
 * the whole response through instead of unwrapping a single property as the snapshot controllers
 * do.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Runbooks
{
    /// <summary>
    /// Unlike most controllers in this document, it derives from SpaceScopedApiController rather
    /// than the WithDefaultSpace base.
    /// </summary>
    public class ConvertRunbookToGitSummaryController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ConvertRunbookToGitSummaryController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/git/migrate-runbooks")]
        public async Task<ConvertRunbookToGitSummaryResponse> ConvertRunbookToGitSummary(ConvertRunbookToGitSummaryRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<ConvertRunbookToGitSummaryRequest, ConvertRunbookToGitSummaryResponse>(request, cancellationToken);
        }
    }
}
