/*
 * Looks up one branch by name for a project's Git dependency, either with no Git ref or under a
 * given Git ref. Both actions URL-decode the branch name from the route before handing the request
 * to the mediator, so the handler gets the decoded name.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetBranchByNameForGitDependencyBffController : SpaceScopedBffController
    {
        /// <summary>
        /// Decodes branch names taken from the route, where names with reserved characters such as
        /// slashes arrive encoded.
        /// </summary>
        private readonly IUrlEncoder urlEncoder;
        readonly IMediator mediator;

        public GetBranchByNameForGitDependencyBffController(IMediator mediator, IUrlEncoder urlEncoder)
        {
            this.urlEncoder = urlEncoder;
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/gitDependency/branches/{branchName}")]
        public async Task<GetBranchByNameForGitDependencyBffInDatabaseResponse> GetBranchByNameForGitDependencyBffInDatabase(
            GetBranchByNameForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
        {
            // The route value is decoded and turned back into a Git branch value in place on the
            // bound request. Without this step a name sent as feature%2Fx would reach the handler
            // still encoded instead of as feature/x.
            request.BranchName = urlEncoder.UrlDecode(request.BranchName.Value).ToGitBranch();
            return await mediator.Request<GetBranchByNameForGitDependencyBffInDatabaseRequest, GetBranchByNameForGitDependencyBffInDatabaseResponse>(request, cancellationToken);
        }

        /// <summary>
        /// The extra {gitRef} segment is the only route difference from the action above, and it
        /// selects the InGit request and response types.
        /// </summary>
        [HttpPost("projects/{projectId}/{gitRef}/gitDependency/branches/{branchName}")]
        public async Task<GetBranchByNameForGitDependencyBffInGitResponse> GetBranchByNameForGitDependencyBffInGit(
            GetBranchByNameForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
        {
            // Same decoding step as the variant without a Git ref, applied before the request is
            // sent on.
            request.BranchName = urlEncoder.UrlDecode(request.BranchName.Value).ToGitBranch();
            return await mediator.Request<GetBranchByNameForGitDependencyBffInGitRequest, GetBranchByNameForGitDependencyBffInGitResponse>(request, cancellationToken);
        }
    }
}
