/*
 * Sends an account's certificate as a file download. One mediator request fetches the certificate,
 * and a second fetches the same account by the bound space and id so its name can title the file.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;
using System.Security.Cryptography.X509Certificates;

namespace CalvaDor.Web.Controllers.Accounts
{
    public class GetAccountCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// The same constant feeds both the OpenAPI attribute and the File result, so the
        /// documented and actual content types match.
        /// </summary>
        private const string CertificateContentType = "application/x-x509-ca-cert";
        private readonly IMediator mediator;

        public GetAccountCertificateController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Gets an account certificate by ID.
        /// </summary>
        [OpenApiResponseFile(typeof(FileContentResult), 200, "Success", "binary", CertificateContentType, "application/json")]
        [HttpGet("accounts/{id}/pk")]
        public async Task<FileContentResult> GetAccountCertificate(GetAccountCertificateRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // X509ContentType.Cert exports only the public certificate in DER form.
            var certificateBytes = response.Certificate.Export(X509ContentType.Cert);

            var account = await mediator.Request(new GetAccountByIdRequest(request.SpaceId, request.Id), cancellationToken);

            // For an account named Prod, the download name is Prod.cer.
            var filename = $"{account.Account.Name}.cer";

            return File(certificateBytes, CertificateContentType, filename);
        }
    }
}
