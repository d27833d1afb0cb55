/*
 * Exposes a space-scoped BFF POST endpoint that forwards a bound TestAccountBffCommand to the
 * mediator and returns its response.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.Bff
{
    /// <summary>
    /// Tells JetBrains code analysis not to flag the class as unused.
    /// </summary>
    [UsedImplicitly]
    public class TestAccountBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public TestAccountBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The action never reads accountId itself; it forwards the bound command whole.
        /// </summary>
        [HttpPost("accounts/{accountId}/test")]
        public async Task<TestAccountBffResponse> TestAccountBff(TestAccountBffCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
