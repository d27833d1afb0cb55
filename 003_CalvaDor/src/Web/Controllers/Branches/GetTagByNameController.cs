/*
 * Returns one tag of a project by name. The tag name from the route is URL decoded and rewrapped,
 * then the request is sent through the mediator and only the tag resource is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class GetTagByNameController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;
        private readonly Extensibility.HostServices.Web.IUrlEncoder urlEncoder;

        public GetTagByNameController(Extensibility.HostServices.Web.IUrlEncoder urlEncoder, IMediator mediator)
        {
            this.urlEncoder = urlEncoder;
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/git/tags/{tagName}")]
        public async Task<GitTagResource> GetTagByName(GetTagByNameRequest request, CancellationToken cancellationToken)
        {
            // The decoded string is wrapped with the GitTag constructor directly rather than
            // through an extension such as ToGitBranch, and it replaces the bound tag name on the
            // same request object.
            request.TagName = new GitTag(urlEncoder.UrlDecode(request.TagName.Value));

            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
