/*
 * Creates a certificate by sending the bound command to the mediator. It answers with a Created
 * result that carries the new resource and points the Location header at the resource's own link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class CreateCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("certificates")]
        public async Task<CreatedResult<CertificateResource>> CreateCertificate(CreateCertificateCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The "Self" link must be in the resource's Links. Url.Content resolves a
            // "~/"-prefixed path against the app base and leaves other strings as they are before
            // the value goes into the Location header.
            return Created(Url.Content(response.Resource.Links["Self"].ToString()), response.Resource);
        }
    }
}
