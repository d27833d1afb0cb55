/*
 * Resolves a named Git ref of a project. It follows the same decode-then-request path as the
 * branch lookup, but produces a named ref instead of a branch.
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
    public class GetNamedRefByNameController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;
        private readonly Extensibility.HostServices.Web.IUrlEncoder urlEncoder;

        public GetNamedRefByNameController(Extensibility.HostServices.Web.IUrlEncoder urlEncoder, IMediator mediator)
        {
            this.urlEncoder = urlEncoder;
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/git/refs/{refName}")]
        public async Task<GitNamedRefByNameResource> GetNamedRefByName(GetNamedRefByNameRequest request, CancellationToken cancellationToken)
        {
            // Because {refName} binds one path segment, a ref name with slashes has to be sent
            // encoded. Decoding it here and converting it with ToGitNamedRef restores the name
            // before the mediator sees the request.
            request.RefName = urlEncoder.UrlDecode(request.RefName.Value).ToGitNamedRef();

            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
