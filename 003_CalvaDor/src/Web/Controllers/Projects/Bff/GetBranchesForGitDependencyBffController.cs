/*
 * Lists branches for a project's Git dependency through two POST actions: one keyed only by
 * project, one that also takes a Git ref. Each forwards its bound request to the mediator and
 * returns the typed response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetBranchesForGitDependencyBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetBranchesForGitDependencyBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Route without a Git ref, answered with the InDatabase request and response types.
        /// </summary>
        [HttpPost("projects/{projectId}/gitDependency/branches")]
        public async Task<GetBranchesForGitDependencyBffInDatabaseResponse> GetBranchesForGitDependencyBffInDatabase(
            GetBranchesForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetBranchesForGitDependencyBffInDatabaseRequest, GetBranchesForGitDependencyBffInDatabaseResponse>(request, cancellationToken);

        /// <summary>
        /// Adds a {gitRef} segment and switches to the InGit types. Unlike the branch-by-name
        /// lookup, nothing here is URL-decoded before the request is sent.
        /// </summary>
        [HttpPost("projects/{projectId}/{gitRef}/gitDependency/branches")]
        public async Task<GetBranchesForGitDependencyBffInGitResponse> GetBranchesForGitDependencyBffInGit(
            GetBranchesForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetBranchesForGitDependencyBffInGitRequest, GetBranchesForGitDependencyBffInGitResponse>(request, cancellationToken);
    }
}
