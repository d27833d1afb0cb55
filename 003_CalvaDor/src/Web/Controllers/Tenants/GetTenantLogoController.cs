/*
 * Serves GET tenants/{id}/logo: the mediator's response supplies an image stream and a content
 * type, and these are written back as a file result. A logo-caching attribute is applied, and an
 * OpenAPI attribute describes the file response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Model.Tenants;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class GetTenantLogoController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTenantLogoController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tenants/{id}/logo")]
        [LogoCacheEnabled(typeof(Tenant), LogoCachingPermissions.Current)]
        [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", new[] { "image/png", "image/jpeg", "image/svg+xml", "application/json" })]
        public async Task<FileStreamResult> GetTenantLogo(GetTenantLogoRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // Because the action returns FileStreamResult, Image must be a Stream. The result
            // writes that stream with ContentType as the header and disposes the stream
            // afterwards.
            return File(response.Image, response.ContentType);
        }
    }
}
