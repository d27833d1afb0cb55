/*
 * Returns the resolved accounts and whether any of them needs an OIDC token.
 */
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public record AddAccountVariablesResult(IReadOnlyCollection<AccountReadModel> Accounts, bool OidcTokenStillRequired = false);
