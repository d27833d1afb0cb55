/*
 * Lists a space's accounts as a resource collection by binding the query to a request, handing it
 * to the mediator and returning its Accounts.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Accounts
{
    public class GetAccountsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAccountsController(IMediator mediator) => this.mediator = mediator;
        
        /// <summary>
        /// Gets a list of accounts.
        /// </summary>
        [HttpGet("accounts")]
        public async Task<ResourceCollection<AccountResource>> GetAccounts(
            [StringDelimitedByCommaSupportEnabled(nameof(GetAccountsRequest.AccountType))] GetAccountsRequest request,
            CancellationToken cancellationToken)
        {
            // The attribute on the request parameter names AccountType for comma-delimited string
            // support, so that property binds differently from the others before the mediator sees
            // the request.
            var response = await mediator.Request(request, cancellationToken);
            return response.Accounts;
        }
    }
}
