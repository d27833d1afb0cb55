/*
 * Serves an account-details endpoint. It reads the "id" path parameter and loads that space
 * account. For OpenID Connect accounts it also generates a token and stores it on the account
 * details. It then passes the account name and details to the wrapped endpoint's Respond. The
 * account load and the space lookup each run in their own unit of work through the executor. If
 * token generation fails, an exception carrying the error string is thrown and the wrapped
 * endpoint is never reached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class AccountDetailsEndpointWrapper<T> : IAsyncApiAction, IEndpointActionWrapper<T> where T : IAccountDetailsEndpoint
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly T accountDetailsEndpoint;
        readonly IOidcTokenGenerator oidcTokenGenerator;

        public AccountDetailsEndpointWrapper(IUnitOfWorkExecutor unitOfWorkExecutor, T accountDetailsEndpoint, IOidcTokenGenerator oidcTokenGenerator)
        {
            
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.accountDetailsEndpoint = accountDetailsEndpoint;
            this.oidcTokenGenerator = oidcTokenGenerator;
        }

        /// <summary>
        /// Path parameter "id", which HandleAsync resolves from the route before it calls the
        /// lambda.
        /// </summary>
        static readonly IRequiredParameter<string> IdParameter = new RequiredPathParameterProperty<string>("id", "The account id");
        
        public async Task<IOctoResponseProvider> ExecuteAsync(IOctoRequest request)
        {
            return await request.HandleAsync(
                IdParameter,
                async id =>
                {
                    // The load and the token step use CancellationToken.None, so an aborted
                    // request does not cancel them.
                    var account = await GetAccount(id, CancellationToken.None);

                    // The details object is changed in place, so the Jwt set below is part of what
                    // Respond receives.
                    if (account.Details is IOpenIdConnectAccountDetails details)
                    {
                        await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Space, string>>(async (spaceStore, ctx) =>
                        {
                            // The context needs the account's own space, so SpaceId must hold a
                            // value for OIDC accounts.
                            var context = new AccountTestOpenIdConnectContext(await spaceStore.GetAsync(account.SpaceId.Value, ctx), account);

                            var result = oidcTokenGenerator.GenerateOidcToken(context);

                            if (result.IsSuccess == false)
                            {
                                throw new Exception(result.ErrorString);
                            }

                            details.Jwt = result.Value.Token;
                        }, CancellationToken.None);
                    }

                    return await accountDetailsEndpoint.Respond(
                        request,
                        account.Name,
                        account.Details);
                });
        }
        
        /// <summary>
        /// Runs the load inside a unit of work of its own and returns the loaded SpaceAccount.
        /// </summary>
        async Task<SpaceAccount> GetAccount(string id, CancellationToken cancellationToken) =>
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                    await queryExecutor.LoadRequiredAsync<SpaceAccount>(id, ct),
                cancellationToken);
        
    }
}
