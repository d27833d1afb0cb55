/*
 * Publishes the JSON Web Key set at the fixed path /.well-known/jwks and returns the mediator's
 * whole response without unwrapping it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.JsonWebKeys.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.JsonWebKeys
{
    /// <summary>
    /// AllowAnonymous lets clients fetch the keys without authenticating.
    /// </summary>
    [AllowAnonymous]
    public class GetJsonWebKeysController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetJsonWebKeysController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The leading slash makes this template absolute in ASP.NET Core, so no route prefix from
        /// the base controller is applied.
        /// </summary>
        [HttpGet("/.well-known/jwks")]
        public async Task<GetJsonWebKeysResponse> GetJsonWebKeys(GetJsonWebKeysRequest request, CancellationToken cancellationToken) =>
            await mediator.Request(request, cancellationToken);
    }
}
