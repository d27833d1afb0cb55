/*
 * Exports a certificate as a file download. It sends the bound request to the mediator and wraps
 * the returned bytes and file name in a file result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class ExportCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ExportCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("certificates/{id}/export")]
        public async Task<FileResult> ExportCertificate(ExportCertificateRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The generic octet-stream content type and FileDownloadName make the response go out
            // as an attachment with a Content-Disposition header, so a browser saves it under the
            // mediator-supplied name instead of showing it.
            return new FileContentResult(response.CertificateData, "application/octet-stream")
            {
                FileDownloadName = response.FileName
            };
        }
    }
}
