/*
 * Serves GET signingkeyconfiguration by passing the request to the mediator's Request path and
 * returning only the SigningKeyConfigurationResource from the response.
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
    public class GetSigningKeyConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetSigningKeyConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Pairs with SetSigningKeyConfigurationController, which answers PUT on this route and
        /// returns the same resource type after a change.
        /// </summary>
        [HttpGet("signingkeyconfiguration")]
        public async Task<SigningKeyConfigurationResource> GetSigningKeyConfiguration(GetSigningKeyConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetSigningKeyConfigurationRequest, GetSigningKeyConfigurationResponse>(request, cancellationToken)).Resource;
    }
}
