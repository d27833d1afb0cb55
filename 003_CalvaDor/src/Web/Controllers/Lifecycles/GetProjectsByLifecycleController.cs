/*
 * Lists the projects the handler returns for one lifecycle over HTTP GET: the bound request, with
 * the {id} route value available for binding, goes to the mediator, and the response's Projects
 * list is returned.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class GetProjectsByLifecycleController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectsByLifecycleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("lifecycles/{id}/projects")]
        public async Task<IList<ProjectResource>> GetProjectsByLifecycle(GetProjectsByLifecycleRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetProjectsByLifecycleRequest, GetProjectsByLifecycleResponse>(request, cancellationToken);
            return response.Projects;
        }
    }
}
