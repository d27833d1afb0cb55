/*
 * Pairs a result key with the account OIDC context that needs a token.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public record OidcTokenRequest(string Key, AccountOidcContext AccountOidcContext);
