/*
 * Archives a certificate over two POST routes by passing the bound ArchiveCertificateCommand to
 * the mediator. The plain route discards the result and returns no body, while the "/v1" route
 * returns the mediator's ArchiveCertificateResponse to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class ArchiveCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ArchiveCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only the route and return type separate the two actions. Both bind the same command
        /// type, and the {id} route segment is open to model binding for it.
        /// </summary>
        [HttpPost("certificates/{id}/archive")]
        public async Task ArchiveCertificate_Legacy(ArchiveCertificateCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }

        /// <summary>
        /// The awaited mediator result is returned as the response body.
        /// </summary>
        [HttpPost("certificates/{id}/archive/v1")]
        public async Task<ArchiveCertificateResponse> ArchiveCertificate(ArchiveCertificateCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
