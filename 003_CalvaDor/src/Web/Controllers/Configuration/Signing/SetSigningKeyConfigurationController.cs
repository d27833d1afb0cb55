/*
 * Handles PUT signingkeyconfiguration. The bound SetSigningKeyConfigurationCommand is sent to the
 * mediator's Do path, and the SigningKeyConfigurationResource in the response becomes the body.
 */
#nullable enable
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Signing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Signing
{
    public class SetSigningKeyConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public SetSigningKeyConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The command is bound from the request and passed through unchanged. This action performs
        /// no checks of its own on the command's values.
        /// </summary>
        [HttpPut("signingkeyconfiguration")]
        public async Task<SigningKeyConfigurationResource> SetSigningKeyConfiguration(
            SetSigningKeyConfigurationCommand command,
            CancellationToken cancellationToken)
            => (await mediator.Do<SetSigningKeyConfigurationCommand, SetSigningKeyConfigurationResponse>(command, cancellationToken)).Resource;
    }
}
