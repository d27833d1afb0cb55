/*
 * Returns all accounts in a space as a plain array, with no collection wrapper, by sending the
 * bound request to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;
using Octopus.Core.Model.Accounts.Spaces;

namespace CalvaDor.Web.Controllers.Accounts
{
    public class GetAllAccountsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllAccountsController(IMediator mediator) => this.mediator = mediator;
        
        /// <summary>
        /// Gets a list of all accounts in alphabetical order.
        /// </summary>
        [HttpGet("accounts/all")]
        [DataVersionCacheEnabled(typeof(SpaceAccount))]
        public async Task<AccountResource[]> GetAllAccounts(GetAllAccountsRequest request, CancellationToken cancellationToken)
        {
            // The cache attribute is given SpaceAccount as its type, so this endpoint's cached
            // result is tracked against that type's data version rather than against the request
            // values.
            var response = await mediator.Request(request, cancellationToken);
            return response.Accounts;
        }
    }
}
