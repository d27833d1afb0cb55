/*
 * Downloads the public part of a stored certificate as a file. The mediator returns its bytes and
 * name, and the action wraps them in a file result with a .cer name and the X.509 content type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class GetPublicCertificateController : SystemScopedApiController
    {
        private readonly IMediator mediator;
        /// <summary>
        /// Used both as the file's content type and in the OpenAPI attribute, so the two stay in
        /// step.
        /// </summary>
        const string CertificateContentType = "application/x-x509-ca-cert";

        public GetPublicCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/certificates/{id}/public-cer")]
        [OpenApiResponseFile(typeof(FileContentResult), 200, "Success", "binary", [CertificateContentType, "application/json"])]
        public async Task<FileContentResult> GetPublicCertificate(GetPublicCertificateRequestV1 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The name from the reply becomes the download file name, e.g. a certificate named web
            // is served as web.cer.
            var defaultFileName = $"{response.Name}.cer";

            return File(response.Certificate, CertificateContentType, defaultFileName);
        }
    }
}
