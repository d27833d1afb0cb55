/*
 * Updates an existing certificate with a PUT to its id. It sends the bound command to the mediator
 * and returns the certificate resource from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Security;


namespace CalvaDor.Web.Controllers.Certificates
{
    public class ModifyCertificateController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyCertificateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("certificates/{id}")]
        public async Task<CertificateResource> ModifyCertificate(ModifyCertificateCommand command, CancellationToken cancellationToken)
        {
            // Only Resource from the result is sent back to the caller.
            var result = await mediator.Do(command, cancellationToken);
            return result.Resource;
        }
    }
}
