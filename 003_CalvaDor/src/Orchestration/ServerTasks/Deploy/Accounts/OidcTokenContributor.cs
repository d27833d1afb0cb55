/*
 * Builds OIDC token requests and writes successful token results into a variable collection. A
 * request can be built in three ways: for the first OIDC account in a set, for a given account
 * context under the key "Octopus.OpenIdConnect.Jwt", or for each empty variable whose name ends in
 * ".OpenIdConnect.Jwt". In that last case the rest of the name is another variable that holds the
 * account id or name. Before each such account's context is created, its custom claims are
 * evaluated against the variables and placed on the shared execution context. Results without a
 * token leave the collection untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class OidcTokenContributor : IOidcTokenContributor
    {
        public OidcTokenRequest? GetOidcTokenRequestForAccounts(IReadOnlyCollection<AccountReadModel> accounts, ExecutionOidcContext executionOidcContext)
        {
            // Only the first OIDC account is used, and any later OIDC accounts in the collection
            // are ignored.
            var oidcAccount = accounts.FirstOrDefault(a => a.IsOidc);

            if (oidcAccount == null)
            {
                return null;
            }

            var oidcContext = AccountOidcContext.Create(oidcAccount, executionOidcContext);

            // No context means no request, and the caller then skips the requester entirely.
            if (oidcContext == null)
            {
                return null;
            }

            return CreateIdTokenRequest(oidcContext);
        }

        public void ContributeOidcResult(VariableCollection variables, OidcTokenRequestResult result)
        {
            if (!result.HasToken)
            {
                return;
            }

            // The token is stored as sensitive under the request's key, replacing any existing
            // variable with that name.
            var oidcTokenVariable = new VariableDeclaration(result.Key, result.Token!.Value, true);
            variables.AddOrReplace(oidcTokenVariable);
        }

        public async Task<IReadOnlyList<OidcTokenRequest>> GetOidcTokenRequestsForAccountVariables(VariableCollection variables, ExecutionOidcContext executionOidcContext, IAccountsReadModel accountsReadModel, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var tokenRequests = new List<OidcTokenRequest>();

            var variableDictionary = variables.ToDictionary();
            foreach (var outputVariable in variableDictionary)
            {
                // Only empty placeholders are handled, so Jwt variables that already hold a token
                // are left alone.
                if (outputVariable.Key.EndsWith(".OpenIdConnect.Jwt") && outputVariable.Value.IsNullOrEmpty())
                {
                    var key = outputVariable.Key;
                    // The suffix is cut at its last occurrence. For example,
                    // "Project.Azure.OpenIdConnect.Jwt" gives the key "Project.Azure", whose value
                    // names the account.
                    var variableKey = key.Substring(0, key.LastIndexOf(".OpenIdConnect.Jwt", StringComparison.Ordinal));
                    // A missing referenced variable falls back to an empty string, which is still
                    // passed to the lookups.
                    var accountIdOrName = variableDictionary.Get(variableKey) ?? string.Empty;

                    // Space accounts are tried first by id or name, and platform accounts only by
                    // id. When neither lookup finds an account, the exception ends the whole scan.
                    var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrName, cancellationToken)
                                    ?? await accountsReadModel.GetPlatformAccountOrNullById(accountIdOrName, cancellationToken)
                                    ?? throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");

                    taskLog.Verbose($"Using account ID '{accountIdOrName}'");

                    var customClaims = EvaluateClaims(account, variableDictionary);

                    // The same execution context is reused for every placeholder. Clearing it
                    // first keeps one account's claims from carrying over into the next account's
                    // context.
                    executionOidcContext.CustomClaims.Clear();

                    executionOidcContext.CustomClaims.AddRange(customClaims);
                    var accountOidcContext = AccountOidcContext.Create(account, executionOidcContext);

                    if (accountOidcContext != null)
                    {
                        // The request is keyed by the placeholder's name, so the token result
                        // later overwrites that empty variable.
                        var tokenRequest = new OidcTokenRequest(outputVariable.Key!, accountOidcContext);
                        tokenRequests.Add(tokenRequest);
                    }
                }
            }

            return tokenRequests;
        }

        /// <summary>
        /// Each claim value is evaluated as an Octostache template against the variables, so a
        /// claim can pull in other variable values. Claim keys are copied unchanged.
        /// </summary>
        static Dictionary<string, string> EvaluateClaims(AccountReadModel account, VariableDictionary variableDictionary)
        {
            var claims = new Dictionary<string, string>(account.OidcCustomClaims.Count);

            foreach (var keyValuePair in account.OidcCustomClaims)
            {
                claims.Add(keyValuePair.Key, variableDictionary.Evaluate(keyValuePair.Value));
            }
            return claims;
        }

        public OidcTokenRequest CreateIdTokenRequest(AccountOidcContext accountOidcContext)
        {
            // Every request built here uses the same fixed key, so the resulting token always goes
            // into that one variable.
            return new OidcTokenRequest("Octopus.OpenIdConnect.Jwt", accountOidcContext);
        }
    }
}
