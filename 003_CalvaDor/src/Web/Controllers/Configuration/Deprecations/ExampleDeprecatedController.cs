/*
 * Exposes one POST endpoint. It hands the bound ExampleDeprecatedCommand to the mediator's Do path
 * and returns the ExampleDeprecatedResponse it produces, passing the request's cancellation token
 * through.
 */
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
    public class ExampleDeprecatedController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ExampleDeprecatedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// IgnoreApi keeps this single action out of ASP.NET Core's API explorer, so generated API
        /// descriptions omit it.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost("deprecations/example")]
        public async Task<ExampleDeprecatedResponse> ExampleDeprecated(ExampleDeprecatedCommand command, CancellationToken cancellationToken)
            => await mediator.Do<ExampleDeprecatedCommand, ExampleDeprecatedResponse>(command, cancellationToken);
    }
}
