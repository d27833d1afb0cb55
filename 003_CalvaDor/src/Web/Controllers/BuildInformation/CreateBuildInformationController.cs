/*
 * Creates or updates build information for a package version. The overwrite mode is settled first,
 * then the command goes to the mediator. The reply's mode chooses between a 201 with a location
 * and a 200, and both carry the same resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.BuildInformation;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using Octopus.Core.Model.Packages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.BuildInformation
{
    public class CreateBuildInformationController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateBuildInformationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("build-information")]
        [OpenApiResponse(typeof(OctopusPackageVersionBuildInformationMappedResource), 200, "Build information updated.")]
        [OpenApiResponse(typeof(OctopusPackageVersionBuildInformationMappedResource), 201, "Build information created.")]
        public async Task<ObjectResult> CreateBuildInformation(CreateBuildInformationCommand command, CancellationToken cancellationToken)
        {
            // An explicit OverwriteMode wins. Only when it is null does the Replace flag decide,
            // e.g. Replace true gives OverwriteExisting and Replace false gives FailIfExists.
            command.OverwriteMode ??= command.Replace ? OverwriteMode.OverwriteExisting : OverwriteMode.FailIfExists;
            
            var response = await mediator.Do(command, cancellationToken);

            // For Created, the location comes from the resource's Self link, which is passed
            // through Url.Content so an app-relative path is resolved.
            if (response.Mode == CreateBuildInformationResponseMode.Created)
                return Created(Url.Content(response.Resource.Links["Self"].ToString()), response.Resource);

            return Ok(response.Resource);
        }
    }
}
