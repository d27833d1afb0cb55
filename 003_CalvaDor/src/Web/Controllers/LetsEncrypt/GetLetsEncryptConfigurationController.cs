/*
 * Serves an HTTP GET on the letsencryptconfiguration route by passing the bound request to the
 * mediator and returning only the Resource member of its response, so the response wrapper itself
 * is not sent.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.LetsEncrypt
{
    public class GetLetsEncryptConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetLetsEncryptConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("letsencryptconfiguration")]
        public async Task<LetsEncryptConfigurationResource> GetLetsEncryptConfiguration(GetLetsEncryptConfigurationRequest request, CancellationToken cancellationToken)
        {
            // Any exception from the mediator propagates unchanged, since nothing here catches it.
            return (await mediator.Request<GetLetsEncryptConfigurationRequest, GetLetsEncryptConfigurationResponse>(request, cancellationToken)).Resource;
        }
    }
}
