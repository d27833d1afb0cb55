/*
 * Two DELETE routes send the same DeleteAccountCommand through the mediator. They differ only in
 * whether the caller gets the mediator's response back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Accounts
{
    public class DeleteAccountController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteAccountController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Deletes an account.
        /// </summary>
        [HttpDelete("accounts/{id}")]
        public async Task DeleteAccount_Legacy(DeleteAccountCommand command, CancellationToken cancellationToken)
        {
            // The response is awaited and then dropped, so this route replies with no body.
            await mediator.Do<DeleteAccountCommand, DeleteAccountResponse>(command, cancellationToken);
        }

        /// <summary>
        /// Deletes an account.
        /// </summary>
        [HttpDelete("accounts/{id}/v1")]
        public async Task<DeleteAccountResponse> DeleteAccount(DeleteAccountCommand command, CancellationToken cancellationToken)
        {
            // The v1 route returns the mediator's DeleteAccountResponse as the body, so callers
            // that need the delete outcome use this path.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
