/*
 * Fetches one build information record by the id in the route. It sends the bound request to the
 * mediator and returns only the mapped resource from its reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.BuildInformation
{
    public class GetBuildInformationByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetBuildInformationByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares this template with the single DELETE action, and the HTTP verb alone decides
        /// which action runs.
        /// </summary>
        [HttpGet("build-information/{id}")]
        public async Task<OctopusPackageVersionBuildInformationMappedResource> GetBuildInformationById(
            GetBuildInformationByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
