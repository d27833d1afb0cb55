/*
 * Returns previews of runbook runs for one runbook, read from the database or from a git
 * reference, as a read-only collection taken from the response's RunbookRunPreviews. Unlike the
 * single-preview controllers, these actions use POST and name the route value runbookId rather
 * than id. Both actions carry AllowGuest.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookRunPreviewsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookRunPreviewsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Because this action is HttpPost, a GET to the same path does not reach it. There is no
        /// space-less form, so the projectId route value is always present.
        /// </summary>
        [HttpPost("projects/{projectId}/runbooks/{runbookId}/runbookRuns/previews")]
        [AllowGuest]
        public async Task<IReadOnlyCollection<RunbookRunPreviewResource>> GetRunbookRunPreviewsInDatabase(GetRunbookRunPreviewsInDatabaseRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewsInDatabaseRequest, GetRunbookRunPreviewsInDatabaseResponse>(request, cancellationToken)).RunbookRunPreviews;
        

        /// <summary>
        /// The {gitRef} segment after the project id is the only route difference from the database
        /// action above.
        /// </summary>
        [HttpPost("projects/{projectId}/{gitRef}/runbooks/{runbookId}/runbookRuns/previews")]
        [AllowGuest]
        public async Task<IReadOnlyCollection<RunbookRunPreviewResource>> GetRunbookRunPreviewsInGit(GetRunbookRunPreviewsInGitRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewsInGitRequest, GetRunbookRunPreviewsInGitResponse>(request, cancellationToken)).RunbookRunPreviews;
    }
}
