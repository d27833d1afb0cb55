/*
 * Serves GET for one account in a space by passing the bound request to the mediator and returning
 * the account from its response.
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
    public class GetAccountByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAccountByIdController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Gets an account by ID.
        /// </summary>
        [HttpGet("accounts/{id}")]
        public async Task<AccountResource?> GetAccountById(GetAccountByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The return type is nullable, so a response with no account yields a null body, which
            // ASP.NET Core sends as 204 No Content by default.
            return response.Account;
        }
    }
}
