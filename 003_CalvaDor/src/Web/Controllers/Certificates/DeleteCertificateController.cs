/*
 * Deletes a certificate by passing the bound command to the mediator and returning no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class DeleteCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The DELETE route carries the certificate id, and the action awaits the mediator so that
        /// any failure from it surfaces in this request.
        /// </summary>
        [HttpDelete("certificates/{id}")]
        public async Task DeleteCertificate(DeleteCertificateCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }
    }
}
