/*
 * Returns the variable sets of one release in a project as an array, taken from the mediator's
 * response to the bound request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetReleaseVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/releases/{id}/variables")]
        public async Task<Core.Resources.VariableSetResource[]> GetReleaseVariables(GetReleaseVariablesRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.VariableSets;
        }
    }
}
