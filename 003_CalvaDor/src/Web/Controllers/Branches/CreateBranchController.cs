/*
 * Exposes two POST endpoints that create a Git branch for a project. Each one hands its bound
 * command to the mediator and returns only the branch resource from the reply. Both actions share
 * one method name and differ only by route and command type. The older route is flagged obsolete,
 * and its v2 route takes the CreateBranchCommandV2 contract.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class CreateBranchController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateBranchController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpPost("projects/{projectId}/git/branches/")]
        [Obsolete]
        public async Task<GitBranchResource> CreateBranch(CreateBranchCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Resource;
        }
        
        [HttpPost("projects/{projectId}/git/branches/v2/")]
        public async Task<GitBranchResource> CreateBranch(CreateBranchCommandV2 command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Resource;
        }
    }
}
