/*
 * Lists a project's Git branches by sending the bound request to the mediator and returning only
 * the Resource collection from its reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class GetBranchesByProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetBranchesByProjectController(IMediator mediator)
        {
            this.mediator = mediator;            
        }
        
        /// <summary>
        /// This route has no trailing segment, so it does not overlap the single-branch lookup at
        /// projects/{projectId}/git/branches/{branchName}.
        /// </summary>
        [HttpGet("projects/{projectId}/git/branches")]
        public async Task<ResourceCollection<GitBranchResource>> GetBranchesByProject(GetBranchesByProjectRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
