/*
 * Answers the backend-for-frontend request for a project's migrated draft runbooks at a git
 * reference. It forwards the bound request to the mediator and returns the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetMigratedDraftRunbooksBffController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public GetMigratedDraftRunbooksBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only a git-reference route exists here. There is no database-backed or space-less
        /// variant, and the request carries no binder attribute.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/migrated-drafts")]
        public async Task<GetMigratedDraftRunbooksBffResponse> GetMigratedDraftRunbooksBff(GetMigratedDraftRunbooksBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetMigratedDraftRunbooksBffRequest, GetMigratedDraftRunbooksBffResponse>(request, cancellationToken);
        }
    }
}
