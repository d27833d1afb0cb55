/*
 * Fetches one commit of a project by the hash in the route, passing the bound request to the
 * mediator and returning only the commit resource from its reply. Unlike the branch, ref and tag
 * lookups, this action uses the hash as bound, with no URL decoding step.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class GetCommitByHashController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetCommitByHashController(IMediator mediator)
        {
            this.mediator = mediator;            
        }
        
        [HttpGet("projects/{projectId}/git/commits/{hash}")]
        public async Task<GitCommitResource> GetCommitByHash(GetCommitByHashRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
