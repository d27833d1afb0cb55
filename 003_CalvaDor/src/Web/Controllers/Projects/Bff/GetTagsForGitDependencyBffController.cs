/*
 * Lists tags for a project's Git dependency through two POST actions that mirror the branch
 * listing: one keyed by project alone, one that also takes a Git ref. Each forwards its request to
 * the mediator unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetTagsForGitDependencyBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTagsForGitDependencyBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// With no Git ref in the route, the InDatabase request and response types are used.
        /// </summary>
        [HttpPost("projects/{projectId}/gitDependency/tags")]
        public async Task<GetTagsForGitDependencyBffInDatabaseResponse> GetTagsForGitDependencyBffInDatabase(GetTagsForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetTagsForGitDependencyBffInDatabaseRequest, GetTagsForGitDependencyBffInDatabaseResponse>(request, cancellationToken);

        /// <summary>
        /// The {gitRef} segment selects the InGit types, and the request goes to the mediator with
        /// no preprocessing.
        /// </summary>
        [HttpPost("projects/{projectId}/{gitRef}/gitDependency/tags")]
        public async Task<GetTagsForGitDependencyBffInGitResponse> GetTagsForGitDependencyBffInGit(GetTagsForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetTagsForGitDependencyBffInGitRequest, GetTagsForGitDependencyBffInGitResponse>(request, cancellationToken);
    }
}
