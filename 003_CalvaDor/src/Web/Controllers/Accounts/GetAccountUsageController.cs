/*
 * Returns where an account is used in a space: the bound request goes to the mediator, and its
 * AccountUsage becomes the response body.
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
    public class GetAccountUsageController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAccountUsageController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Gets the usage of an account by ID.
        /// </summary>
        [HttpGet("accounts/{id}/usages")]
        public async Task<AccountUsageResource?> GetAccountUsage(GetAccountUsageRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The nullable return lets a missing usage result pass through as a null body rather
            // than failing in this method.
            return response.AccountUsage;
        }
    }
}
