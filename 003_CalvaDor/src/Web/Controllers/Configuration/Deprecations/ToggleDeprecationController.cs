/*
 * Accepts POSTs on two routes and forwards the bound ToggleDeprecationCommand to the mediator's Do
 * path, returning the ToggleDeprecationResponse as is.
 */
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deprecations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Deprecations
{
    public class ToggleDeprecationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ToggleDeprecationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both the unversioned route and its v1 form map to this one action, so they behave
        /// identically, and any change to the method affects both.
        /// </summary>
        [HttpPost("deprecations/toggle")]
        [HttpPost("deprecations/toggle/v1")]
        public async Task<ToggleDeprecationResponse> ToggleDeprecation(ToggleDeprecationCommand command, CancellationToken cancellationToken)
            => await mediator.Do<ToggleDeprecationCommand, ToggleDeprecationResponse>(command, cancellationToken);
    }
}
