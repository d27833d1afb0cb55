/*
 * Lists build information records by passing the bound request to the mediator and returning the
 * collection from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.BuildInformation
{
    public class GetAllBuildInformationController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetAllBuildInformationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("build-information")]
        public async Task<ResourceCollection<OctopusPackageVersionBuildInformationMappedResource>> GetAllBuildInformation(
            GetAllBuildInformationRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // This reply exposes its collection as Resources, not as Resource the way the
            // single-item lookups do, and only that collection is serialized.
            return response.Resources;
        }
    }
}
