/*
 * Looks up one Git branch of a project by name, decoding the name from the route before asking the
 * mediator and returning just the branch resource from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class GetBranchByNameController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;
        private readonly Extensibility.HostServices.Web.IUrlEncoder urlEncoder;

        public GetBranchByNameController(Extensibility.HostServices.Web.IUrlEncoder urlEncoder, IMediator mediator)
        {
            this.urlEncoder = urlEncoder;
            this.mediator = mediator;            
        }
        
        [HttpGet("projects/{projectId}/git/branches/{branchName}")]
        public async Task<GitBranchResource> GetBranchByName(GetBranchByNameRequest request, CancellationToken cancellationToken)
        {
            // The {branchName} placeholder matches a single path segment, so a branch name
            // containing a slash can only arrive encoded. The name is decoded with the host's URL
            // encoder and rebuilt as a Git branch before the request reaches the mediator.
            request.BranchName = urlEncoder.UrlDecode(request.BranchName.Value).ToGitBranch();
            
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
