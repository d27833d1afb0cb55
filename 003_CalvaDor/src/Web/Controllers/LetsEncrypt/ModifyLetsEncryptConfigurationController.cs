/*
 * Handles an HTTP PUT on the letsencryptconfiguration route, the same path the GET controller
 * reads. It sends the bound command through the mediator's Do call and returns the Resource from
 * its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.LetsEncrypt
{
    public class ModifyLetsEncryptConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public ModifyLetsEncryptConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("letsencryptconfiguration")]
        public async Task<LetsEncryptConfigurationResource> ModifyLetsEncryptConfiguration(ModifyLetsEncryptConfigurationCommand command, CancellationToken cancellationToken)
        {
            // Only Resource is returned to the client; any other members of the response are
            // dropped.
            return (await mediator.Do<ModifyLetsEncryptConfigurationCommand, ModifyLetsEncryptConfigurationResponse>(command, cancellationToken)).Resource;
        }
    }
}
