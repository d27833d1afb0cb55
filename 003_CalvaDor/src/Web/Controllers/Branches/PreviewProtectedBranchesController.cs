/*
 * Previews which branches of a project count as protected. It forwards the posted request to the
 * mediator and returns the reply unchanged, rather than unwrapping a resource as the API
 * controllers do.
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
    public class PreviewProtectedBranchesController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public PreviewProtectedBranchesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/git/preview-protected-branches")]
        public async Task<PreviewProtectedBranchesResponse> PreviewProtectedBranches(PreviewProtectedBranchesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The whole response object is the result, so any field on it is sent to the client.
            return response;
        }
    }
}
